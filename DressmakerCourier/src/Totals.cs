using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace DressmakerCourier
{
    // The wire message for a link's channel, in both directions.
    [DataContract]
    public sealed class Totals
    {
        public const string Party = "party";
        public const string Shop = "shop";

        /// <summary>
        /// Version defaults to 1, and nothing here reads it.
        /// </summary>
        [DataMember] public int Version = 1;
        [DataMember] public string From;
        [DataMember] public long Gold;      // gold the party has sent home
        [DataMember] public int Robes;      // robes sent to the party
        [DataMember] public string ShopId;  // shops only
        [DataMember] public int Dresses;    // shops only
        /// <summary>
        /// At is seconds since 1970 UTC, which Ago converts back to a readable age.
        /// </summary>
        [DataMember] public long At;        // unix seconds
    }

    // Small DataContract JSON helpers.
    public static class Json
    {
        public static byte[] Encode<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Malformed input makes the serializer throw; Latest skips such messages by catching
        /// SerializationException.
        /// </summary>
        public static T Decode<T>(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static string Text<T>(T value) { return Encoding.UTF8.GetString(Encode(value)); }
        public static T Parse<T>(string text) { return Decode<T>(Encoding.UTF8.GetBytes(text)); }
    }

    // The party side's saved courier state.
    [DataContract]
    public sealed class PartyState
    {
        [DataMember] public string Code;
        [DataMember] public int RobesReceived;
        [DataMember] public long LastShopMessage;
        [DataMember] public string Server = "https://ntfy.sh";
        [DataMember] public int Percent = 50;
        [DataMember] public double Rate = 1.0;

        /// <summary>
        /// Keyed by shop id, since one party can have several shops linked.
        /// </summary>
        [DataMember] public Dictionary<string, long> Sent = new Dictionary<string, long>();
        [DataMember] public Dictionary<string, int> Dresses = new Dictionary<string, int>();

        [DataMember] public List<string> Robes = new List<string>();
    }
}
