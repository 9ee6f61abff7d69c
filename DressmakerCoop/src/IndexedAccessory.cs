/*
 * A WireAccessory tagged with an Index, listed in DressPatch.AccessoryEdits.
 */
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    [DataContract]
    public sealed class IndexedAccessory
    {
        [DataMember] public int Index;
        [DataMember] public WireAccessory Accessory;
    }
}
