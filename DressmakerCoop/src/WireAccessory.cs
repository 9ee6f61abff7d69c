using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    [DataContract]
    public sealed class WireAccessory
    {
        [DataMember] public string Definition;
        [DataMember] public bool Placed;
        [DataMember] public WireVector Position, SurfaceNormal;
        [DataMember] public WireRotation Rotation;
        [DataMember] public float Scale;
        [DataMember] public float NormalOffset, HeightOffset, WidthOffset, TiltAngleOffset, PivotOffset;
        [DataMember] public int BeadCount;
        [DataMember] public bool FlushPath;
        /// <summary>
        /// Null and empty differ: null means the accessory has no node path at all.
        /// </summary>
        [DataMember] public List<WireNode> Nodes;
    }
}
