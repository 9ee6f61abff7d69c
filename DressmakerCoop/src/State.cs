/*
 * Declares the JSON data contracts for a shared game state, and a small helper that serializes
 * them with DataContractJsonSerializer. A Snapshot holds players, garments, the host, the campaign
 * and a revision number. A Reply wraps an optional Snapshot with an ok flag, an error and several
 * Same flags. DesignPreview can check its own fields with Valid before they are used. Json.Copy
 * makes a deep copy by encoding a value to bytes and decoding it again. Delivery keeps five
 * counters that each start at -1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace DressmakerCoop
{
    [DataContract]
    public sealed class PanelLayout
    {
        [DataMember] public int Index;
        [DataMember] public WireVector Position;
        [DataMember] public WireRotation Rotation;
        [DataMember] public bool Visible;
    }

    [DataContract]
    public sealed class CuttingTable
    {
        [DataMember] public string Fabric;
        [DataMember] public float Length;
    }

    [DataContract]
    public sealed class Player
    {
        [DataMember] public string Id, Name;
        [DataMember] public CursorPresence Cursor;
    }

    [DataContract]
    public sealed class CursorPresence
    {
        [DataMember] public string Screen;
        [DataMember] public float X, Y;
        [DataMember] public long Tick;
        [DataMember] public bool Visible;
        [DataMember] public bool World;
        [DataMember] public WireVector Point;
        [DataMember] public bool InShop;
        [DataMember] public DesignPreview Design;
    }

    [DataContract]
    public sealed class DesignPreview
    {
        [DataMember] public string DraftContext, MeasureContext;
        [DataMember] public long DraftRevision, MeasureRevision;
        [DataMember] public string Bodice, Collar, Sleeves, Skirt;
        [DataMember] public int BodiceVariant, CollarVariant, SleeveVariant, SkirtVariant;
        [DataMember] public float Bust, Waist, Hips;
        [DataMember] public bool HasBust, HasWaist, HasHips;
        [DataMember] public long SizingVisit, SizingRevision;
        [DataMember] public bool InSizing;
        [DataMember] public float GearBust, GearWaist, GearHips;

        /// <summary>
        /// Null counts as valid here, so an unset text field passes and only strings longer than
        /// 160 characters fail.
        /// </summary>
        static readonly Func<string, bool> token = t => t == null || t.Length <= 160;
        static readonly Func<int, bool> variant = v => v >= 0 && v < 256;
        /// <summary>
        /// Measurements must be finite and lie between 0 and 1000 inclusive, so 1000.5 fails and 0
        /// passes.
        /// </summary>
        static readonly Func<float, bool> measure = v => !float.IsNaN(v) && !float.IsInfinity(v) && v >= 0f && v <= 1000f;
        /// <summary>
        /// Infinities already fall outside the 0 to 1 range, so this needs no separate check for
        /// them, and 0.5 passes while 1.01 fails.
        /// </summary>
        static readonly Func<float, bool> slider = v => !float.IsNaN(v) && v >= 0f && v <= 1f;

        /// <summary>
        /// Returns false at the first failed group: texts, the four revisions, variants from 0 to
        /// 255, measurements, then sliders. The Has flags and InSizing are not checked, so an
        /// out-of-range Bust fails even when HasBust is false.
        /// </summary>
        public bool Valid()
        {
            string[] texts = { DraftContext, MeasureContext, Bodice, Collar, Sleeves, Skirt };
            float[] measures = { Bust, Waist, Hips };
            if (!texts.All(token) || DraftRevision < 0 || MeasureRevision < 0) return false;
            if (SizingVisit < 0 || SizingRevision < 0) return false;
            int[] variants = { BodiceVariant, CollarVariant, SleeveVariant, SkirtVariant };
            if (!variants.All(variant) || !measures.All(measure)) return false;
            float[] sliders = { GearBust, GearWaist, GearHips };
            return sliders.All(slider);
        }
    }

    [DataContract]
    public sealed class Snapshot
    {
        [DataMember] public List<Player> Players = new List<Player>();
        [DataMember] public List<Garment> Garments = new List<Garment>();
        [DataMember] public string Host;
        [DataMember] public CampaignState Campaign;
        [DataMember] public long Revision;
    }
    [DataContract]
    public sealed class Reply
    {
        [DataMember] public bool Ok;
        [DataMember] public string Error, Player;
        [DataMember] public Snapshot State;
        [DataMember] public bool SameGarments;

        [DataMember] public bool SameCampaign;
        [DataMember] public bool SameCatalog;
        [DataMember] public bool SameProgress;
        [DataMember] public bool SameJournal;
    }

    public static class Json
    {
        public static byte[] Encode<T>(T value)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The serializer is built from the static type T, not the runtime type of value.
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }
        public static T Decode<T>(byte[] bytes)
        {
            using (MemoryStream stream = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
        /// <summary>
        /// Only [DataMember] fields survive the round trip, so any other state is not carried into
        /// the copy.
        /// </summary>
        public static T Copy<T>(T value) { return Decode<T>(Encode(value)); }
    }

    public sealed class Delivery
    {
        internal long Garments = -1;
        internal long Campaign = -1, Catalog = -1;
        internal long Progress = -1, Journal = -1;
    }
}
