/*
 * A panel's flags, grain quality, pose and fabric; DressWire.Validate requires finite numbers,
 * Position within ±10000 and Fabric null or at most 160 characters.
 */
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    [DataContract]
    public sealed class WirePanel
    {
        [DataMember] public bool Cut, Placed, Stitched, CutoutActive;
        [DataMember] public float GrainQuality;
        [DataMember] public WireVector Position;
        [DataMember] public WireRotation Rotation;
        [DataMember] public string Fabric;
    }
}
