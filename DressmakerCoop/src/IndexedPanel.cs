/*
 * A WirePanel tagged with an Index, listed in DressPatch.Panels.
 */
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    [DataContract]
    public sealed class IndexedPanel
    {
        [DataMember] public int Index;
        [DataMember] public WirePanel Panel;
    }
}
