/*
 * A WireJoin tagged with an Index, listed in DressPatch.Joins.
 */
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    [DataContract]
    public sealed class IndexedJoin
    {
        [DataMember] public int Index;
        [DataMember] public WireJoin Join;
    }
}
