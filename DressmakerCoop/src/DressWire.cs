using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace DressmakerCoop
{
    /// <summary>
    /// The dress payload format: the UTF-8 JSON of a WireDress. The serializer writes members in a
    /// fixed order and floats in round-trip form, so one dress always encodes to the same text.
    /// </summary>
    public static class DressWire
    {
        public static string Encode(WireDress w)
        {
            return Encoding.UTF8.GetString(Json.Encode(w));
        }

        /// <summary>
        /// Every malformed payload, null included, fails with InvalidDataException.
        /// </summary>
        public static WireDress Decode(string payload)
        {
            if (payload == null) throw new InvalidDataException("No dress payload");
            WireDress w;
            try {
                w = Json.Decode<WireDress>(Encoding.UTF8.GetBytes(payload));
            } catch (SerializationException e) {
                throw new InvalidDataException("Malformed dress payload", e);
            } catch (XmlException e) {
                throw new InvalidDataException("Malformed dress payload", e);
            }
            Validate(w);
            return w;
        }

        /// <summary>
        /// Structure only: whether the assets exist is for the game side to check. Null ids and
        /// Nodes are allowed.
        /// </summary>
        public static void Validate(WireDress w)
        {
            Require(w != null && w.Panels != null && w.Joins != null && w.Accessories != null, "lists");
            Require(new[] { w.Bodice, w.Skirt, w.Collar, w.Sleeves, w.MannequinColor }.All(Id), "part id");
            Require(new[] { w.BodiceVariant, w.SkirtVariant, w.CollarVariant, w.SleeveVariant }
                .All(v => v >= 0 && v < 256), "variant");
            Require(new[] { w.Bust, w.Waist, w.Hips }.All(v => Finite(v) && v >= 0f && v <= 1000f), "measurement");
            foreach (var p in w.Panels)
                Require(p != null && Id(p.Fabric) && Finite(p.GrainQuality) && Vector(p.Position) &&
                        Rotation(p.Rotation), "panel");
            foreach (var j in w.Joins)
                Require(j != null && Finite(j.Accuracy), "join");
            foreach (var a in w.Accessories) {
                Require(a != null && Id(a.Definition) && Vector(a.Position) && Vector(a.SurfaceNormal) &&
                        Rotation(a.Rotation) && a.BeadCount >= 0 &&
                        new[] { a.Scale, a.NormalOffset, a.HeightOffset, a.WidthOffset, a.TiltAngleOffset, a.PivotOffset }
                            .All(Finite), "accessory");
                if (a.Nodes != null)
                    Require(a.Nodes.All(n => n != null && Vector(n.Point) && Vector(n.Normal)), "node");
            }
        }

        /// <summary>
        /// The canonical text of a payload; Normalize(Encode(w)) is Encode(w) again.
        /// </summary>
        public static string Normalize(string payload)
        {
            return Encode(Decode(payload));
        }

        public static bool Equivalent(string a, string b)
        {
            return Normalize(a) == Normalize(b);
        }

        static void Require(bool valid, string what)
        {
            if (!valid) throw new InvalidDataException("Invalid dress " + what);
        }

        /// <summary>
        /// The same 160-character bound as DesignPreview's part names.
        /// </summary>
        static bool Id(string id) { return id == null || id.Length <= 160; }

        static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        /// <summary>
        /// The same bound Room puts on a cursor's world point.
        /// </summary>
        static bool Vector(WireVector v)
        {
            return new[] { v.X, v.Y, v.Z }.All(c => Finite(c) && Math.Abs(c) <= 10000f);
        }

        static bool Rotation(WireRotation q) { return new[] { q.X, q.Y, q.Z, q.W }.All(Finite); }
    }
}
