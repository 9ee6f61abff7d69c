using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    /// <summary>
    /// A whole dress on the wire. Asset references are lowercase GUIDs; Collar and Sleeves may be
    /// null.
    /// </summary>
    [DataContract]
    public sealed class WireDress
    {
        [DataMember] public string Bodice, Skirt, Collar, Sleeves;
        [DataMember] public int BodiceVariant, SkirtVariant, CollarVariant, SleeveVariant;
        [DataMember] public string MannequinColor;
        [DataMember] public float Bust, Waist, Hips;
        [DataMember] public bool SewingComplete, Finished;
        [DataMember] public List<WirePanel> Panels = new List<WirePanel>();
        [DataMember] public List<WireJoin> Joins = new List<WireJoin>();
        [DataMember] public List<WireAccessory> Accessories = new List<WireAccessory>();
    }
}
