using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DressmakerCoop
{
    /// <summary>
    /// The held parts of a dress sent in a part edit. Accessories stays null unless the whole
    /// accessory list is replaced.
    /// </summary>
    [DataContract]
    public sealed class DressPatch
    {
        [DataMember] public List<IndexedPanel> Panels = new List<IndexedPanel>();
        [DataMember] public List<IndexedJoin> Joins = new List<IndexedJoin>();
        [DataMember] public List<WireAccessory> Accessories;
        [DataMember] public List<IndexedAccessory> AccessoryEdits = new List<IndexedAccessory>();
        [DataMember] public bool Fit;
        [DataMember] public float Bust, Waist, Hips;
        [DataMember] public string MannequinColor;
    }
}
