/*
 * CampaignStore returns null when no file exists yet. Saving works even though the replicas folder
 * doesn't exist, and loading returns the latest snapshot while the previous save stays beside it
 * with a .bak suffix.
 */
using System;
using System.IO;
using DressmakerCoop;
using DressmakerCoop.Plugin;
using Xunit;

public class CampaignStoreTests
{
    [Fact]
    public void SaveRoundTripsAndKeepsThePreviousCopyAsBak()
    {
        string path = Path.Combine(Path.GetTempPath(), "coop-store-" + Guid.NewGuid().ToString("N"), "replicas", "campaign.save");
        var store = new CampaignStore(path);
        Assert.Null(store.Load());
        store.Save(new Snapshot { Host = "p1", Revision = 1, Campaign = new CampaignState { Id = "c", Gold = 10 } });
        store.Save(new Snapshot { Host = "p1", Revision = 2, Campaign = new CampaignState { Id = "c", Gold = 25 } });
        Snapshot loaded = new CampaignStore(path).Load();
        Assert.Equal((2L, "c", 25), (loaded.Revision, loaded.Campaign.Id, loaded.Campaign.Gold));
        Assert.Equal(1L, new CampaignStore(path + ".bak").Load().Revision);
        // Removes the whole temporary folder, two levels above the save file.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path)), true);
    }
}
