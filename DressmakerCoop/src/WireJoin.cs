/*
 * A join's stitched flag and Accuracy; DressWire.Validate requires Accuracy be finite.
 */
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    [DataContract]
    public sealed class WireJoin
    {
        [DataMember] public bool Stitched;
        [DataMember] public float Accuracy;
    }
}
