using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    [DataContract]
    public sealed class Garment
    {
        [DataMember] public string Id;
        [DataMember] public string Editor, OfferedTo;
        [DataMember] public long Revision;
        [DataMember] public string Payload;
        /// <summary>
        /// A cooperative garment is edited part by part under leases instead of by one editor.
        /// </summary>
        [DataMember] public bool Cooperative;
        [DataMember] public List<PartLease> Parts = new List<PartLease>();
        [DataMember] public CuttingTable Table;
        [DataMember] public List<SeamTopology> Topology;
        [DataMember] public List<PanelLayout> Layout;
    }
}
