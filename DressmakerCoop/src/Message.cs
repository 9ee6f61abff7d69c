/*
 * A flat data contract shared by every command, so each command's members sit beside the others'
 * and unused ones stay at null, zero or false. Garment is a string, unlike WorkingDress, which
 * carries a whole Garment record, and Patch carries a DressPatch part edit. Protocol starts at 1
 * on a Message built with new.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    /// <summary>
    /// One command from a client to the room; Kind names it and only the fields that kind uses
    /// are set.
    /// </summary>
    [DataContract]
    public sealed class Message
    {
        [DataMember] public int Protocol = 1;
        [DataMember] public string Kind;
        [DataMember] public long Sequence;
        [DataMember] public string Build, Name, HostCredential, Resume;
        [DataMember] public CursorPresence Cursor;
        [DataMember] public string Garment;
        [DataMember] public long Revision;
        [DataMember] public string Payload;
        [DataMember] public string Target;
        [DataMember] public string Lease;
        [DataMember] public CuttingTable Table;
        [DataMember] public bool Release;
        [DataMember] public string[] Resources;
        [DataMember] public List<SeamTopology> Topology;
        [DataMember] public List<PanelLayout> Layout;
        [DataMember] public DressPatch Patch;
        [DataMember] public List<PanelLayout> LayoutPatch;
        [DataMember] public string RequestId;
        [DataMember] public string Action;
        [DataMember] public string Asset;
        [DataMember] public int Index;
        [DataMember] public DesignSpec Design;
        [DataMember] public int CampaignEpoch;
        [DataMember] public float Amount;
        [DataMember] public CampaignState Campaign;
        [DataMember] public bool ReplaceDress;
        [DataMember] public Garment WorkingDress;
        [DataMember] public CampaignPresentation Presentation;
        [DataMember] public long Total;
    }
}
