/*
 * Drives the shared campaign end to end through a launched plugin. Each test writes save files
 * into the prepared config folder, hosts or joins over loopback, presses labelled buttons and
 * polls with Until until the plugin's state changes. The tests cover archiving a shop under the
 * campaigns folder and loading it back, keeping the other copy when the live save and a replica
 * were both played on, a guest taking over hosting after the host leaves, replaying purchases
 * after a dropped connection, and the CoopApi that other mods call. Dispose returns to the title
 * and closes the plugin, so the next test in the Engine collection starts from a fresh plugin.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using DressmakerCoop;
using DressmakerCoop.Plugin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static PluginStage;

// The shared campaign's saved copies, taking over, reconnecting and the API for other mods,
// through the plugin as the Launcher loads it, hosting or joining on 127.0.0.1.
[Collection("Engine")]
public sealed class CampaignCopiesAndApiTests : IDisposable
{
    /// <summary>
    /// Key is written into the saved settings and is also given to each raw SessionClient, so the
    /// two sides share it. Id is the campaign id the tests look for after loading, hosting or
    /// taking over.
    /// </summary>
    const string Key = "campaign-copies-test-key", Id = "0123456789abcdef0123456789abcdef";
    // The stand-ins as the Launcher sets them up, with the session settings a player saved
    // (port 0: any free port).
    readonly string root = Prepare("coop-copies", "BindAddress = 127.0.0.1\nPort = 0\nKey = " + Key + "\n");
    /// <summary>
    /// Host or the test itself assigns this, and Dispose passes it to Close, so each test must set
    /// it.
    /// </summary>
    CoopPlugin plugin;

    /// <summary>
    /// Holds the live campaign.save, the replicas folder and the campaigns folder of saved shops.
    /// </summary>
    string Saves => Path.Combine(root, "BepInEx", "config", "DressmakerCoop");
    /// <summary>
    /// Null while no shared shop is open, so tests poll it after hosting.
    /// </summary>
    CampaignState Current => plugin.Campaign.Current;

    /// <summary>
    /// Builds a saved shop with 500 gold, 2 completed and one linen entry at 30 gold. The three
    /// counters decide which copy continues; for example, Shop(1, 40, 45) is a copy taken over at
    /// revision 40 and played on to 45.
    /// </summary>
    static Snapshot Shop(int hostEpoch, long forkRevision, long revision) => new Snapshot
    {
        Campaign = new CampaignState
        {
            Id = Id, Gold = 500, Completed = 2, HostEpoch = hostEpoch, ForkRevision = forkRevision, Revision = revision,
            Catalog = { new ShopEntry { Key = "fabric/linen", Kind = "fabric", Cost = 30 } }
        }
    };

    /// <summary>
    /// Returns once the session is connected. A shop saved beforehand then becomes Current without
    /// further presses, while the API test opens a new shop itself.
    /// </summary>
    void Host()
    {
        plugin = Launch("TitleScreen");
        Press("Co-op");
        Press("Host on LAN or VPN");
        Until(() => plugin.Work.Connected);
    }

    /// <summary>
    /// Gives PluginStage.Until, which runs frames until done is true, a default budget of 20
    /// seconds.
    /// </summary>
    static void Until(Func<bool> done, double seconds = 20) => PluginStage.Until(done, seconds);

    /// <summary>
    /// Retries the click every frame until EnginePlayer.Click succeeds, so a press waits for its
    /// button to appear.
    /// </summary>
    static void Press(string label, double seconds = 20) => Until(() => EnginePlayer.Click(label), seconds);

    // What a CoopApi call hands its callback.
    static string Answer(Action<Action<string>> call)
    {
        // This sentinel marks that no answer has come yet. The callback receives null on success
        // or an error code such as not_in_campaign, so null also ends the wait.
        string answer = "pending";
        call(e => answer = e);
        Until(() => answer != "pending");
        return answer;
    }

    [Fact]
    public void StartingOverKeepsTheShopUnderSavedShopsAndLoadingBringsItBack()
    {
        // The live save holds a shop at revision 10, which becomes Current once hosting starts.
        new CampaignStore(Path.Combine(Saves, "campaign.save")).Save(Shop(0, 0, 10));
        Host();
        Until(() => Current != null);
        // The test presses Start over twice before the live shop is archived and Current goes
        // null.
        Press("Start over");
        Press("Start over");
        Until(() => Current == null);
        // Exactly one archived file results. CampaignSlots.Describe turns its path into the label
        // of its button on the Saved shops page.
        string archived = Assert.Single(Directory.GetFiles(Path.Combine(Saves, "campaigns")));
        Press("Saved shops");
        Press(CampaignSlots.Describe(archived));
        Until(() => Current != null);
        Assert.Equal((Id, 500, 2), (Current.Id, Current.Gold, Current.Completed));
        // Loading moves the file out of the archive instead of leaving a second copy there.
        Assert.Empty(Directory.GetFiles(Path.Combine(Saves, "campaigns")));
    }

    [Fact]
    public void AnEmptyLiveSaveIsKeptAsEmptyWhenASavedShopIsLoaded()
    {
        // Only CampaignSlots.Describe reads this file name, to find the button label.
        string saved = Path.Combine(Saves, "campaigns", "20260101-120000_2c_01234567.save");
        new CampaignStore(saved).Save(Shop(0, 0, 10));
        // An empty live file means no shop was in play. It is still archived, and its name ends in
        // _0c_empty.save.
        File.WriteAllText(Path.Combine(Saves, "campaign.save"), "");
        Host();
        Press("Saved shops");
        Press(CampaignSlots.Describe(saved));
        Until(() => Current != null);
        Assert.Equal(Id, Current.Id);
        Assert.EndsWith("_0c_empty.save", Assert.Single(Directory.GetFiles(Path.Combine(Saves, "campaigns"))));
    }

    [Fact]
    public void StartingOverIsRefusedWhileThePartnerIsInTheSharedShop()
    {
        string live = Path.Combine(Saves, "campaign.save");
        new CampaignStore(live).Save(Shop(0, 0, 10));
        Host();
        // The partner connects with the same key and the plugin's fingerprint. Leaving the using
        // block disconnects it only after the refusal has been shown.
        using (var partner = new SessionClient("127.0.0.1", plugin.Server.Port, Key, plugin.Fingerprint, "guest"))
        {
            partner.Send(new Message { Kind = "presence", Cursor = new CursorPresence { Screen = "shop", InShop = true } });
            // A player count of 2 shows the partner's presence in the shop was counted before
            // Start over is tried.
            Until(() => Current != null && plugin.Campaign.PlayerCount == 2);
            Press("Start over");
            Press("Start over");
            Until(() => EnginePlayer.Describe().Contains("Both players must return to their personal shops first"));
        }
        Assert.Equal(Id, Current.Id);
        Assert.Equal(Id, new CampaignStore(live).Load().Campaign.Id);
        // The campaigns folder never appears, so nothing was archived.
        Assert.False(Directory.Exists(Path.Combine(Saves, "campaigns")));
    }

    // The guest's copy was forked at revision 40 and played on; the host's own copy was played
    // on past 40 too. The copy written last continues and the other is kept.
    [Fact]
    public void HostingKeepsTheOtherCopyOfACampaignPlayedApartOnBothPcs()
    {
        string live = Path.Combine(Saves, "campaign.save"), replica = Path.Combine(Saves, "replicas", Id + ".save");
        new CampaignStore(live).Save(Shop(0, 0, 41));
        new CampaignStore(replica).Save(Shop(1, 40, 45));
        // Backdating the live save makes the replica the copy written last. The replica continues
        // with HostEpoch 1, and the live copy with epoch 0 is kept.
        File.SetLastWriteTimeUtc(live, DateTime.UtcNow.AddHours(-1));
        Host();
        Until(() => Current != null);
        Assert.Equal(1, Current.HostEpoch);
        // The replica file goes away once its copy becomes the live shop.
        Assert.False(File.Exists(replica));
        string kept = Assert.Single(Directory.GetFiles(Path.Combine(Saves, "campaigns")));
        // The kept file is the former live copy, with epoch 0.
        Assert.Equal(0, new CampaignStore(kept).Load().Campaign.HostEpoch);
        Press("Saved shops");
        // On the Saved shops page the kept copy is labelled as a conflicting copy.
        Until(() => EnginePlayer.Describe().Contains("(conflicting copy)"));
    }

    [Fact]
    public void TheGuestHostsItsOwnCopyOnceTheHostIsGoneAndTheFormerHostJoinsIt()
    {
        plugin = Launch("TitleScreen");
        // A host run in this process serves the shop at epoch 0, revision 10, and is given the
        // host credential.
        var gone = new SessionHost(IPAddress.Loopback, 0, Key, plugin.Fingerprint, true, "host-credential", Shop(0, 0, 10));
        int port = gone.Port;
        // The former host joins its own session under the "host" role with that credential.
        var former = new SessionClient("127.0.0.1", port, Key, plugin.Fingerprint, "host", "host-credential");
        // The plugin joins directly as the guest and writes a replica once it has the campaign.
        plugin.ConnectDirect(false, "127.0.0.1", Key, "guest", port);
        Until(() => plugin.Work.Connected && File.Exists(plugin.Campaign.ReplicaPath(Id)));
        // Disposing both ends the session under the guest, which then offers to host its own copy.
        former.Dispose();
        gone.Dispose();
        // The Host it button gets a longer budget of 30 seconds to appear once the host is gone.
        Press("Host it", 30);
        Until(() => plugin.Work.Connected && plugin.Campaign.IsHost && Current != null);
        // Taking over raises HostEpoch from 0 to 1.
        Assert.Equal((Id, 1), (Current.Id, Current.HostEpoch));
        // The replica file goes away once its copy is the live shop.
        Assert.False(File.Exists(plugin.Campaign.ReplicaPath(Id)));
        // The former host now joins the plugin's server and receives the same campaign in its
        // welcome.
        using (var back = new SessionClient("127.0.0.1", plugin.Server.Port, Key, plugin.Fingerprint, "host"))
            Assert.Equal(Id, back.Welcome.State.Campaign.Id);
    }

    // A buy sent again after the connection dropped is recognised by its id; one made during
    // the gap goes out on the new connection.
    [Fact]
    public void ADroppedConnectionReconnectsAndReplaysPurchasesOnce()
    {
        new CampaignStore(Path.Combine(Saves, "campaign.save")).Save(Shop(0, 0, 10));
        Host();
        Until(() => Current != null);
        // The id of this buy is recorded in Seen once it is applied.
        plugin.Campaign.Buy("fabric/linen", 1, "first");
        Until(() => Current.Seen.Contains("first"));
        // Generation is recorded here so the test can tell when a new connection has been made.
        int generation = plugin.Generation;
        plugin.DropConnectionForTest();
        // This repeats the id "first", which is already in Seen, so it must not charge again.
        plugin.Campaign.Buy("fabric/linen", 1, "first");
        plugin.Campaign.Buy("fabric/linen", 1, "during-the-gap");
        // The test waits for a newer generation, a live connection and the buy made during the
        // gap.
        Until(() => plugin.Generation > generation && plugin.Work.Connected && Current.Seen.Contains("during-the-gap"));
        // Only two purchases are charged: 500 − 2 × 30 = 440.
        Assert.Equal(500 - 2 * 30, Current.Gold);
        Assert.Equal(2f, Current.Stock.Single(s => s.Key == "fabric/linen").Quantity);
        Assert.Equal("Reconnected to the shared session.", plugin.Status);
    }

    [Fact]
    public void CoopApiAnswersForAnotherModAndCreditsALinkOnce()
    {
        Host();
        // Before any shared shop is open, SetLink answers not_in_campaign.
        Assert.Equal("not_in_campaign", Answer(done => CoopApi.SetLink("link", "code", 100, done)));
        Press("Open a new shared shop");
        // Opening a new shop can take longer, so the budget here is 40 seconds.
        Until(() => CoopApi.InCampaign, 40);
        Assert.Equal((Current.Id, Current.Gold), (CoopApi.CampaignId, CoopApi.Gold));
        int gold = CoopApi.Gold;

        // A null answer means the link was accepted, with 100 already credited.
        Assert.Null(Answer(done => CoopApi.SetLink("link", "code", 100, done)));
        Until(() => CoopApi.LinkIds.Length == 1);
        Assert.Equal(("link", "code", 100L), (CoopApi.LinkIds[0], CoopApi.LinkCode("link"), CoopApi.LinkCredited("link")));
        // Credit takes a running total. Raising it from 100 to 250 adds 150, and sending the same
        // 250 again adds nothing.
        Assert.Null(Answer(done => CoopApi.Credit("link", 250, done)));
        Assert.Null(Answer(done => CoopApi.Credit("link", 250, done)));
        Assert.Null(Answer(done => CoopApi.RemoveLink("link", done)));
        Until(() => CoopApi.LinkIds.Length == 0);
        // Only the 150 from the first credit reached the gold.
        Assert.Equal(gold + 150, CoopApi.Gold);
        // Once the link is removed, crediting it answers not_found.
        Assert.Equal("not_found", Answer(done => CoopApi.Credit("link", 300, done)));
    }

    public void Dispose()
    {
        // Away from the title and back, so the Co-op page closes and the co-op game ends, then
        // the plugin stops its session.
        SceneManager.LoadScene("None");
        // A frame is run after each scene load, so the load takes effect before the next step.
        EnginePlayer.Frame();
        SceneManager.LoadScene("TitleScreen");
        EnginePlayer.Frame();
        // Closes the plugin and the prepared root.
        Close(plugin, root);
        // PlayerProgress.Current is static, so it is cleared for the next test.
        PlayerProgress.Current = null;
    }
}
