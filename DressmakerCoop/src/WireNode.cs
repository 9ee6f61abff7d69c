/*
 * Accessory path node: point and normal, each component finite, within ±10000.
 */
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    [DataContract]
    public sealed class WireNode
    {
        [DataMember] public WireVector Point, Normal;
    }
}
