/*
 * Tests CampaignCopies without the engine. Compare ranks two copies of one campaign, and Choose
 * picks the copy that continues from two copies with their write times. Choose sets diverged when
 * both copies moved on apart.
 */
using System;
using DressmakerCoop;
using Xunit;

public class CampaignCopiesTests
{
    static Snapshot Copy(long progress, long revision)
    {
        // Only the id and the two counters that Compare reads are set.
        return new Snapshot { Campaign = new CampaignState { Id = "c", ProgressRevision = progress, Revision = revision } };
    }

    /// <summary>
    /// Progress decides first, so 3 beats 2 even at revision 10 against 50. Equal progress falls
    /// back to revision, so 11 beats 10.
    /// </summary>
    [Theory]
    [InlineData(2, 10, 2, 10, CopyRelation.Same)]
    [InlineData(3, 10, 2, 50, CopyRelation.FirstNewer)]
    [InlineData(3, 10, 3, 11, CopyRelation.SecondNewer)]
    public void WithinOneHostTheCountersDecide(long p1, long r1, long p2, long r2, CopyRelation expected)
    {
        Assert.Equal(expected, CampaignCopies.Compare(Copy(p1, r1).Campaign, Copy(p2, r2).Campaign));
    }

    [Fact]
    public void AForkWinsUntilItsParentMovesOn()
    {
        var parent = Copy(2, 40);
        var child = Json.Copy(parent);
        // The child forks from the parent at revision 40 and is played on to 45, so it wins
        // whatever the write times.
        CampaignCopies.Fork(child.Campaign);
        child.Campaign.Revision = 45;
        var early = new DateTime(2024, 1, 1);
        var late = early.AddHours(1);
        Assert.Same(child, CampaignCopies.Choose(parent, late, child, early, out var diverged));
        Assert.False(diverged);
        Assert.Same(child, CampaignCopies.Choose(child, early, parent, late, out diverged));
        Assert.False(diverged);
        Assert.Same(parent, CampaignCopies.Choose(parent, late, parent, early, out diverged));
        Assert.False(diverged);

        // Once the parent also passes 40, the copies are diverged, and the copy with the later
        // write time is chosen.
        parent.Campaign.Revision = 41;
        Assert.Equal(CopyRelation.Diverged, CampaignCopies.Compare(parent.Campaign, child.Campaign));
        Assert.Same(parent, CampaignCopies.Choose(child, early, parent, late, out diverged));
        Assert.True(diverged);
        Assert.Same(child, CampaignCopies.Choose(child, late, parent, early, out diverged));
        Assert.True(diverged);
    }
}
