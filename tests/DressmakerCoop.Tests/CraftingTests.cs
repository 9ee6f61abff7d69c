/*
 * Hosts a CoopPlugin session on loopback and connects a library SessionClient as the partner. The
 * constructor writes the config, launches the scene and installs a four-panel dress. It then hosts
 * with the shared key and connects the partner once the server is up. The tests check that sewing
 * takes part locks that the partner can block or free. They also cover the partner's dress rebuilt
 * in a preview, measurements and sketchbook choices sent through presence, and partner cursors
 * drawn only on the same screen. The last test covers a shared-shop draft whose roll on the table
 * is the campaign stock. Dispose resets the statics the tests set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DressmakerCoop;
using DressmakerCoop.Plugin;
using Framework;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static PluginStage;

// The plugin hosts on loopback as the title screen's "Host on LAN or VPN" does, in the stand-in
// shop with a four-panel dress (seam i joins panels i and i + 1); the partner is a second
// SessionClient from the library, since two plugins would share their statics.
[Collection("Engine")]
public sealed class CraftingTests : IDisposable
{
    const string Key = "crafting-test-key-0123456789";
    readonly List<ScriptableEnum> assets = new List<ScriptableEnum>();
    readonly CoopPlugin plugin;
    readonly SessionClient partner;

    public CraftingTests()
    {
        Prepare("crafting", "BindAddress = 127.0.0.1\nPort = 0\n");
        PlayerProgress.Current = null;
        plugin = Launch("PatternCutting");
        GameManager.Instance.activeDress = Build(Dress(90f));
        plugin.ConnectDirect(true, null, Key, "host");
        Until(() => plugin.Work.Connected && plugin.Server != null);
        // The partner presents the same key and the plugin's Fingerprint.
        partner = new SessionClient("127.0.0.1", plugin.Server.Port, Key, plugin.Fingerprint, "partner");
    }

    [Fact]
    public void PartLocksAreTakenRefusedAndReleasedBetweenThePlayers()
    {
        var work = plugin.Work;
        work.Create();
        Until(() => work.Current != null);
        work.Join();
        Until(() => work.Joined);
        var manager = GameManager.Instance;
        var dress = manager.activeDress;
        // sewingController is private, so it is read by reflection.
        var sewing = (SewingController)AccessTools.Field(typeof(MannequinScene), "sewingController").GetValue(MannequinScene.Instance);

        // The partner's seam 0 takes panels 0 and 1; this player's seam 2 takes panels 2 and 3.
        string lease = Lock("seam/0").State.Garments[0].Parts.First(p => p.Resource == "seam/0").Token;
        // The partner's seam/0 lease covers panels 0 and 1, so sewing join 0 fails with an error
        // naming the partner and the scene does not change to Sewing.
        sewing.InitializeWith(dress.panelJoins[0]);
        Until(() => work.Error != null);
        Assert.Contains("partner", work.Error);
        Assert.NotEqual(GameManager.Scene.Sewing, manager.CurrentScene);

        // Join 2 needs panels 2 and 3, which are free, so the plugin locks seam/2 and enters
        // Sewing.
        sewing.InitializeWith(dress.panelJoins[2]);
        Until(() => work.Own("seam/2") && manager.CurrentScene == GameManager.Scene.Sewing);
        // panel/3 is now held by the host, so the partner is refused.
        Assert.Equal("part_busy", Lock("panel/3").Error);

        AccessTools.Method(typeof(SewingController), "Finish").Invoke(sewing, new object[] { true });
        var stitch = new DressPatch();
        stitch.Joins.Add(new IndexedJoin { Index = 0, Join = new WireJoin { Stitched = true, Accuracy = .75f } });
        // The partner stitches join 0 under its lease and releases it in the same edit.
        Assert.True(partner.Send(new Message { Kind = "part_edit", Garment = Workbench.SharedId, Lease = lease, Patch = stitch, Release = true }).Ok);
        // Waits until the partner's stitch reaches the local dress state, all parts are free and
        // work is idle, so finishing sewing also released the host's locks.
        Until(() => dress.state.joinStates[0].hasBeenStitched && work.Current.Parts.All(p => p.Owner == null) && work.Idle);
        // The host's stitch on join 2 is in the shared payload.
        Assert.True(DressWire.Decode(Shared().Payload).Joins[2].Stitched);
        Assert.True(Lock("panel/3").Ok);
    }

    [Fact]
    public void PartnersPublishedDressIsRebuiltInThePreview()
    {
        // The two captures differ only in bust, so each payload shows which one the preview
        // applied.
        string garment = "dress-" + partner.Welcome.Player, first = DressCodec.Capture(Dress(80f)), second = DressCodec.Capture(Dress(85f));
        Assert.True(partner.Send(new Message { Kind = "create", Garment = garment, Payload = first }).Ok);
        Until(() => plugin.PartnerPayload == first);
        var own = GameManager.Instance.activeDress;
        plugin.ViewPartner();
        Until(() => plugin.Preview.Applied == first);
        Assert.Equal(80f, plugin.Preview.Model.state.measurements.bust);
        Assert.Equal(4, plugin.Preview.Model.PanelPieces.Count);
        // Revision 1 refers to the revision of the garment just created.
        Assert.True(partner.Send(new Message { Kind = "update", Garment = garment, Revision = 1, Payload = second }).Ok);
        Until(() => plugin.Preview.Applied == second);
        plugin.Preview.Exit(true);
        // Leaving the preview restores the same Dress object with its own bust of 90.
        Assert.Same(own, GameManager.Instance.activeDress);
        Assert.Equal(90f, own.state.measurements.bust);
    }

    [Fact]
    public void TapeMeasurementsAndSketchbookChoicesReachTheOtherPlayer()
    {
        var state = EnterCampaign();
        var measuring = AccessTools.Field(typeof(GameManager), "measuring").GetValue(GameManager.Instance);
        var paper = (MeasurePaper)AccessTools.Field(typeof(PersonMeasurer), "paper").GetValue(AccessTools.Field(typeof(MeasuringScene), "personMeasurer").GetValue(measuring));
        EnginePlayer.Frame();
        paper.SetBustMeasurement(93.5f);
        // The bust set on the host's paper appears in the presence the partner sees, with a
        // measure revision above 0.
        Until(() => Seen()?.Design is DesignPreview d && d.HasBust && d.Bust == 93.5f && d.MeasureRevision > 0);

        // Measure and draft contexts are campaign id / epoch / quest; measurements use
        // ProposedQuest and drafts use ActiveQuest.
        string context = state.Id + "/" + state.Epoch + "/";
        GameManager.Instance.SetScene(GameManager.Scene.Sketchbook, false);
        Presence(new CursorPresence { Screen = "", Tick = 1, Design = new DesignPreview {
            MeasureContext = context + state.ProposedQuest, MeasureRevision = 1, HasHips = true, Hips = 98.75f,
            DraftContext = context + state.ActiveQuest, DraftRevision = 1, Bodice = bodice.GUID, Skirt = skirt.GUID } });
        // The partner's hips land in the paper's private field, and its bodice choice in the
        // sketchbook's.
        Until(() => (float)AccessTools.Field(typeof(MeasurePaper), "_hipsCm").GetValue(paper) == 98.75f);
        Until(() => AccessTools.Field(typeof(Sketchbook), "_selectedBodice").GetValue(Sketchbook.Instance) == bodice);
    }

    [Fact]
    public void CursorsMeetOnTheSameScreenAndHideOnAnother()
    {
        var state = EnterCampaign();
        string screen = state.Id + "/" + state.Epoch + "/" + GameManager.Instance.CurrentScene;
        // TestPoint at a quarter of the width should be reported to the partner as X = 0.25.
        plugin.Cursors.TestPoint = new Vector2(Screen.width * .25f, Screen.height * .5f);
        Until(() => Seen() is CursorPresence c && c.Visible && c.Screen == screen && Math.Abs(c.X - .25f) < .001f);

        Presence(new CursorPresence { Screen = screen, X = .7f, Y = .4f, Tick = 1, Visible = true });
        Until(() => plugin.Cursors.PartnerVisible);
        // The partner's normalised 0.7 is scaled back to pixels, within one pixel.
        Assert.Equal(Screen.width * .7f, plugin.Cursors.PartnerPoint.x, 1f);
        Presence(new CursorPresence { Screen = state.Id + "/" + state.Epoch + "/Mannequin", X = .7f, Y = .4f, Tick = 2, Visible = true });
        // Waiting for tick 2 ensures the screen change arrived; one more frame then hides the
        // cursor.
        Until(() => plugin.Cursors.PartnerSample.Tick == 2);
        EnginePlayer.Frame();
        Assert.False(plugin.Cursors.PartnerVisible);
    }

    // In the shared shop the dress comes from the host's draft and the roll on the table is the
    // shop's stock: slicing it off shortens the stock too.
    [Fact]
    public void InTheSharedShopTheDraftedDressIsSharedAndItsRollIsTheShopStock()
    {
        var campaign = plugin.Campaign;
        var work = plugin.Work;
        EnterCampaign();
        var fabric = Asset<Fabric>();
        QuestDefinition.RepeatingQuest = Asset<QuestDefinition>();
        MannequinDisplayColor.Beige = colour;
        PlayerProgress.Current.unlockedPatterns.AddRange(new GarmentComponent[] { bodice, skirt });
        PlayerProgress.Current.unlockedFabrics.Add(fabric);
        campaign.Action("free");
        Until(() => campaign.Current.ActiveQuest != null && campaign.Current.Busy == null && !campaign.Frozen);
        // Bust, waist and hips of 0.5 are passed with the chosen bodice and skirt.
        campaign.Action("design", campaign.Current.ActiveQuest, 0, new DesignSpec { Bodice = bodice.GUID, Skirt = skirt.GUID, Bust = .5f, Waist = .5f, Hips = .5f });
        campaign.Buy("fabric/" + fabric.GUID, 5);
        // Waits for the shared dress, an idle campaign and profile, and a 5-unit piece of the
        // bought fabric.
        Until(() => work.Current != null && campaign.Current.Busy == null && !campaign.Frozen && !work.Profile.Busy
            && PlayerProgress.Current.ownedFabricPieces.Any(p => p.fabric == fabric && p.length == 5f));
        Assert.Equal(bodice.GUID, DressWire.Decode(Shared().Payload).Bodice);

        var room = CuttingRoom.Instance;
        var roll = new GameObject("Roll", typeof(InventoryItem)).GetComponent<InventoryItem>();
        // fabricPiece is private; the roll is given the owned piece by reflection.
        AccessTools.Field(typeof(InventoryItem), "fabricPiece").SetValue(roll, PlayerProgress.Current.ownedFabricPieces.Find(p => p.fabric == fabric));
        GameManager.Instance.SetScene(GameManager.Scene.Cutting, false);
        room.OnFabricSelected(roll);
        Until(() => work.Idle && work.Current.Table.Length == 5f);
        room.DiscardFabricSlice(1f, false);
        // Slicing off 1 unit leaves 4 on the table, in the campaign stock and in the shared
        // garment.
        Until(() => work.Idle && work.HeldJobs == 0 && work.Current.Table.Length == 4f);
        Assert.Equal(4f, campaign.Current.Stock.Find(s => s.Key == "fabric/" + fabric.GUID).Quantity);
        Assert.Equal(4f, Shared().Table.Length);
    }

    // The host starts a shared campaign and enters the shared shop with it.
    CampaignState EnterCampaign()
    {
        var campaign = plugin.Campaign;
        campaign.Start();
        Until(() => campaign.Current != null);
        campaign.Join();
        // Waits until the campaign is active, not frozen and the profile is not busy.
        Until(() => campaign.Active && !campaign.Frozen && !plugin.Work.Profile.Busy);
        return campaign.Current;
    }

    // The host player's presence as the partner sees it.
    CursorPresence Seen()
    {
        // Null when the host is missing from the partner's player list or has no cursor.
        return partner.Send(new Message { Kind = "snapshot" }).State.Players.Find(p => p.Id == plugin.Work.PlayerId)?.Cursor;
    }

    void Presence(CursorPresence cursor)
    {
        Assert.True(partner.Send(new Message { Kind = "presence", Cursor = cursor }).Ok);
    }

    Reply Lock(string resource)
    {
        return partner.Send(new Message { Kind = "part_lock", Garment = Workbench.SharedId, Resources = new[] { resource } });
    }

    Garment Shared()
    {
        return partner.Send(new Message { Kind = "snapshot" }).State.Garments.Find(g => g.Id == Workbench.SharedId);
    }

    /// <summary>
    /// Each asset gets a 32-hex-digit GUID ("N" format). A garment part gets one variation with the
    /// given panel names. Every asset is recorded so Dispose can destroy it.
    /// </summary>
    T Asset<T>(params string[] panels) where T : ScriptableEnum, new()
    {
        var asset = new T { GUID = Guid.NewGuid().ToString("N") };
        if (asset is GarmentComponent part) part.variations.Add(new GarmentVariation { panels = panels.ToList() });
        assets.Add(asset);
        return asset;
    }

    BodiceDefinition bodice;
    SkirtDefinition skirt;
    MannequinDisplayColor colour;

    DressState Dress(float bust)
    {
        // ?? reuses the same bodice, skirt and colour, so the 80, 85 and 90 dresses share their
        // definitions.
        bodice = bodice ?? Asset<BodiceDefinition>("front", "back");
        skirt = skirt ?? Asset<SkirtDefinition>("front", "back");
        colour = colour ?? Asset<MannequinDisplayColor>();
        var state = new DressState { bodiceDefinition = bodice, skirtDefinition = skirt, mannequinDisplayColor = colour };
        state.measurements.bust = bust;
        // Four panels and three joins: seam i joins panels i and i + 1.
        for (int i = 0; i < 4; i++) state.panelStates.Add(new PanelState());
        for (int i = 0; i < 3; i++) state.joinStates.Add(new PanelJoinState());
        return state;
    }

    static Dress Build(DressState state)
    {
        Dress dress = UnityEngine.Object.Instantiate(GameManager.Instance.dressPrefab);
        dress.Initialize(state, false, null);
        var load = dress.LoadDresStateAsync();
        // The load iterator is drained on the spot, so the dress is loaded before it is returned.
        while (load.MoveNext()) { }
        return dress;
    }

    public void Dispose()
    {
        // The partner disconnects before the plugin and its host are closed.
        partner?.Dispose();
        Close(plugin);
        foreach (var asset in assets) UnityEngine.Object.DestroyImmediate(asset);
        QuestDefinition.RepeatingQuest = null;
        MannequinDisplayColor.Beige = null;
        PlayerProgress.Current = null;
    }
}
