namespace DressmakerCoop
{
    // How two copies of the same state relate to each other.
    public enum CopyRelation
    {
        /// <summary>
        /// Explicit values, so the numbers on the wire stay fixed if members are reordered.
        /// </summary>
        Same = 0,
        FirstNewer = 1,
        SecondNewer = 2,
        Diverged = 3,
    }
}
