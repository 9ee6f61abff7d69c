using System.Runtime.Serialization;

namespace DressmakerCoop
{
    /// <summary>
    /// One lockable part of a cooperative garment, such as "panel/2", "seam/0" or "decor"; Owner
    /// and Token are null while it is free.
    /// </summary>
    [DataContract]
    public sealed class PartLease
    {
        [DataMember] public string Resource;
        [DataMember] public string Owner, Token;
        [DataMember] public long Revision;
    }
}
