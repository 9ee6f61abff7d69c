using System.Runtime.Serialization;

namespace DressmakerCoop
{
    /// <summary>
    /// The panel indices a seam joins; -1 stands for no panel.
    /// </summary>
    [DataContract]
    public sealed class SeamTopology
    {
        [DataMember] public int A, B;
    }
}
