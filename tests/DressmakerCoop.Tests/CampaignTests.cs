/*
 * Plays the shared shop through the game's own screens. Each test launches the plugin on the
 * title, then either joins a SessionHost run in this process or hosts its own saved shop, with a
 * SessionClient acting as the partner. The Unity objects the tests make are collected so Dispose
 * can destroy them. While polling, Until sends the partner's presence at most every 100 ms, which
 * keeps the partner seated and partnerView current. Private game fields and methods are reached
 * through Harmony's AccessTools.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using BepInEx;
using DressmakerCoop.Plugin;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DressmakerCoop.Tests
{
    // The shared shop as a player meets it: one plugin in this process on the stand-in game, its
    // partner a plain session client (the other player's game) on 127.0.0.1.
    [Collection("Engine")]
    public sealed class CampaignTests : IDisposable
    {
        /// <summary>
        /// HostCredential is given to both the raw host and the partner, which connects to that
        /// host under the "host" role.
        /// </summary>
        const string Key = "campaign-tests-key-0123456789", HostCredential = "raw-host";
        readonly string root;
        readonly List<Object> assets = new List<Object>();
        readonly CoopPlugin plugin;
        readonly Fabric cloth;
        readonly QuestDefinition quest;
        /// <summary>
        /// Only JoinRawHost sets this; the other tests host from the plugin itself.
        /// </summary>
        SessionHost rawHost;
        SessionClient partner;
        /// <summary>
        /// Holds the latest state the partner received, refreshed by each presence reply.
        /// </summary>
        Snapshot partnerView;

        public CampaignTests()
        {
            root = PluginStage.Prepare("coop-campaign", "Port = 0\nKey = " + Key + "\nBindAddress = 127.0.0.1\n");
            cloth = Asset(new Fabric { GUID = "F1", cost = 4 });
            quest = Asset(new QuestDefinition { GUID = "Q1", questGiverCharacter = Asset(new CharacterDefinition { GUID = "C1" }) });
            // This field is static, so Dispose sets it back to null.
            MannequinDisplayColor.Beige = Asset(new MannequinDisplayColor { GUID = "M1" });
            plugin = PluginStage.Launch("TitleScreen");
        }

        public void Dispose()
        {
            // The partner leaves before the plugin is destroyed, and the raw host is disposed
            // after it. Close gets null because the plugin is already gone.
            partner?.Dispose();
            Object.DestroyImmediate(plugin.gameObject);
            rawHost?.Dispose();
            PluginStage.Close(null, root);
            foreach (var asset in assets) Object.DestroyImmediate(asset);
            MannequinDisplayColor.Beige = null;
            PlayerProgress.Current = null;
        }

        [Fact]
        public void EnteringFromTheOwnShopSwapsInTheCampaignProfileAndLeavingRestoresTheOwn()
        {
            // The player's own save file; its bytes are kept to check that leaving the shared shop
            // restores it unchanged.
            File.WriteAllText(Path.Combine(EnginePlayer.DataRoot, "player1.json"), "{\"playerName\":\"Ada\",\"gold\":123}");
            byte[] save = File.ReadAllBytes(Path.Combine(EnginePlayer.DataRoot, "player1.json"));
            // The test joins with no saved campaign, so the partner must start one later.
            JoinRawHost(null);
            Press("Back");
            Press("Play");
            Press("Slot 1");
            Until(() => GameManager.HasInstance);
            PlayerProgress own = PlayerProgress.Current;
            // An own working dress is built and loaded, and its encoding is kept for comparison
            // after leaving.
            DressState dress = Dress(false);
            Dress model = Object.Instantiate(GameManager.Instance.dressPrefab);
            GameManager.Instance.activeDress = model;
            model.Initialize(dress, false, null);
            GameManager.Instance.StartCoroutine(model.LoadDresStateAsync());
            string ownDress = DressCodec.Capture(dress);

            // As host, the partner starts the campaign from a saved shop with 100 gold.
            partner.Send(new Message { Kind = "campaign_start", Campaign = Saved().Campaign });
            // F8 opens the co-op panel, whose buttons Choose presses.
            EnginePlayer.Key("F8");
            Choose("Enter shared shop");
            // The test waits until the profile swap has finished and the partner sees this player
            // in the shop.
            Until(() => plugin.Campaign.Active && !plugin.Work.Profile.Busy && PartnerSeesMeInShop());
            Assert.NotSame(own, PlayerProgress.Current);
            CampaignCodec.RequireCampaign(PlayerProgress.Current);
            Assert.Equal(100, PlayerProgress.Current.gold);
            // While in the shared shop, the game's file root points at native-cache under the
            // plugin's config folder.
            Assert.Equal(Path.GetFullPath(Path.Combine(Paths.ConfigPath, "DressmakerCoop", "native-cache")), FileSystem.GetAbsolutePath(""));

            Choose("Return to my personal shop");
            Until(() => !plugin.Work.Profile.Active);
            // Leaving brings back the same profile object, the same dress encoding and an
            // unchanged save file, byte for byte.
            Assert.Same(own, PlayerProgress.Current);
            Assert.Equal(ownDress, DressCodec.Capture(GameManager.Instance.activeDress.state));
            Assert.Equal(save, File.ReadAllBytes(Path.Combine(EnginePlayer.DataRoot, "player1.json")));
        }

        [Fact]
        public void GuestEntersOnItsOwnAndComesBackFromTheTitleToTheSameCampaign()
        {
            // The saved shop is served from the start, so the guest enters it without pressing
            // anything.
            JoinRawHost(Saved());
            Until(() => plugin.Campaign.Active);
            Press("Quit to title");
            Until(() => !plugin.Campaign.Active && !GameManager.HasInstance);
            Press("Co-op");
            Press("Go to the shared shop");
            Until(() => plugin.Campaign.Active && !plugin.Work.Profile.Busy);
            Assert.Equal("c0ffee", plugin.Campaign.Current.Id);
            CampaignCodec.RequireCampaign(PlayerProgress.Current);
            // No player save file of that name is written while in the campaign.
            Assert.False(File.Exists(Path.Combine(EnginePlayer.DataRoot, "player87.json")));
        }

        [Fact]
        public void BuyingFabricChargesTheSharedCoinsAndStockOnce()
        {
            Host(Saved());
            // The private shop item is set to 3 units of the cloth costing 4 and bought: 3 × 4 =
            // 12 from 100 leaves 88.
            var item = (ShopItemInfo)AccessTools.Field(typeof(Shop), "itemInfo").GetValue(Shop.Instance);
            AccessTools.Field(typeof(ShopItemInfo), "_fabric").SetValue(item, cloth);
            AccessTools.Field(typeof(ShopItemInfo), "_length").SetValue(item, 3);
            AccessTools.Method(typeof(ShopItemInfo), "Buy").Invoke(item, null);
            Until(() => partnerView.Campaign.Gold == 88 && PlayerProgress.Current.gold == 88);
            // The cloth with GUID F1 is counted under the key fabric/f1.
            Assert.Equal(3f, partnerView.Campaign.Stock.Single(s => s.Key == "fabric/f1").Quantity);
            Assert.Equal(3f, PlayerProgress.Current.ownedFabricPieces.Sum(p => p.length));
        }

        [Fact]
        public void BellRungInTheSharedShopIsClaimedAndRungByTheHost()
        {
            Host(Saved());
            Press("Ring the bell");
            bool presented = false;
            // The flag latches, so presenting counts if it was seen on any frame before the
            // receipt arrived.
            Until(() => (presented |= CampaignActions.Desk().IsPresenting) && partnerView.Campaign.Receipts.Count == 1);
            Assert.Null(partnerView.Campaign.Receipts[0].Error);
        }

        [Fact]
        public void AcceptingTheOfferedCommissionReloadsTheShopOntoIt()
        {
            // The saved shop offers the quest with GUID Q1.
            Host(Saved(offered: "q1"));
            Press("Measuring");
            var scene = (MeasuringScene)AccessTools.Field(typeof(GameManager), "measuring").GetValue(GameManager.Instance);
            var paper = (MeasurePaper)AccessTools.Field(typeof(PersonMeasurer), "paper").GetValue(scene.ActiveMeasurer);
            paper.SetBustMeasurement(90);
            paper.SetWaistMeasurement(70);
            paper.SetHipsMeasurement(95);
            // Confirming the measurements accepts the offered commission.
            paper.ConfirmBodyMeasurement();
            // Epoch 1 shows the host's commit bumped the epoch, which makes the shop reload onto
            // the quest.
            Until(() => partnerView.Campaign.ActiveQuest == "q1" && plugin.Campaign.Current.Epoch == 1);
            Settled();
            Assert.Same(quest, PlayerProgress.Current.CurrentQuestDefinition);
            Assert.Equal(90f, PlayerProgress.Current.characterMeasurementsCm[quest.questGiverCharacter].bust);
        }

        [Fact]
        public void HandInWaitsForThePartnersApprovalThenCompletesTheCommission()
        {
            // The shop starts with the quest as an active commission and a finished shared dress
            // to hand in.
            Host(Saved(p => p.activeCommissions.Add(new QuestState { questDefinition = quest }), dress: Dress(true)));
            GameManager.Instance.SetScene(GameManager.Scene.Photo, false);
            Press("Submit");
            Until(() => partnerView.Campaign.Queue.Any(i => i.Action == "submit" && i.Awaiting));
            // Nothing is completed while the hand-in waits for approval.
            Assert.Equal(0, partnerView.Campaign.Completed);
            partner.Send(new Message { Kind = "campaign_approve", RequestId = partnerView.Campaign.Queue[0].Id, Action = "approve" });
            Until(() => partnerView.Campaign.Completed == 1);
            Settled();
            Assert.Same(quest, PlayerProgress.Current.completedQuests.Single().questDefinition);
            Assert.Empty(PlayerProgress.Current.activeCommissions);
        }

        [Fact]
        public void OwnRequestStillWaitingWhenThePartnerLeavesMayBeDoneAnyway()
        {
            Host(Saved(p => p.activeCommissions.Add(new QuestState { questDefinition = quest }), dress: Dress(true)));
            GameManager.Instance.SetScene(GameManager.Scene.Photo, false);
            Press("Submit");
            Until(() => EnginePlayer.Describe().Contains("Waiting for your partner to approve"));
            // Clearing partner also stops Until from sending its presence.
            partner.Dispose();
            partner = null;
            // With the partner gone, the host's own waiting request can be done without approval.
            Press("Do it anyway");
            Until(() => plugin.Campaign.Current.Completed == 1);
        }

        [Fact]
        public void PartnersRequestAsksForApprovalAndTheAnswerReachesTheHost()
        {
            JoinRawHost(Saved());
            Settled();
            // A sell request waits for the partner's approval, so the plugin, as guest, is asked
            // to accept it.
            partner.Send(new Message { Kind = "campaign_request", RequestId = "sell-1", Action = "sell" });
            Press("Accept");
            Until(() => !partnerView.Campaign.Queue.Single().Awaiting);
        }

        [Fact]
        public void HostsConversationShowsInTheGuestsDialogueBoxAndTheGuestsAnswerReachesTheHost()
        {
            JoinRawHost(Saved());
            Settled();
            // The guest leaves the shop scene first, so the test also checks the move back to
            // Shop.
            Press("Sketchbook");
            partner.Send(new Message { Kind = "campaign_request", RequestId = "bell-1", Action = "bell" });
            // As host, the partner claims the bell and presents a line with two options at
            // revision 7.
            partner.Send(new Message { Kind = "campaign_claim", RequestId = "bell-1" });
            partner.Send(new Message { Kind = "campaign_present", Presentation = new CampaignPresentation
                { Active = true, Revision = 7, Character = "c1", Speaker = "Mme Q", Text = "A gown for the ball?", Options = { "Gladly", "Not today" } } });
            var presenter = AccessTools.Field(typeof(FrontDesk), "dialoguePresenter").GetValue(CampaignActions.Desk());
            var line = (TMP_Text)AccessTools.Field(typeof(DialoguePresenter), "dialogueText").GetValue(presenter);
            // The line must be the active text of the front desk's dialogue presenter in the Shop
            // scene.
            Until(() => GameManager.Instance.CurrentScene == GameManager.Scene.Shop && line.text == "A gown for the ball?" && line.gameObject.activeInHierarchy);
            Press("Gladly");
            // Gladly is option 0, and the answer carries the presentation revision 7.
            Until(() => partnerView.Campaign.Controls.Any(c => c.Action == "option" && c.Index == 0 && c.PresentationRevision == 7));
        }

        T Asset<T>(T asset) where T : Object
        {
            // Every asset made here is destroyed in Dispose.
            assets.Add(asset);
            return asset;
        }

        // A saved shared shop with 100 coins and the cloth in its catalog; progress adds to it, and
        // a dress becomes its shared working dress.
        Snapshot Saved(Action<PlayerProgress> progress = null, string offered = null, DressState dress = null)
        {
            var profile = CampaignCodec.Fresh();
            profile.gold = 100;
            profile.unlockedFabrics.Add(cloth);
            progress?.Invoke(profile);
            // Captures the profile as campaign state under the id that the rejoin test checks.
            var saved = new Snapshot { Campaign = CampaignCodec.Capture("c0ffee", profile) };
            saved.Campaign.ProposedQuest = offered;
            // The dress is made the shared working dress, with seams joining panels 0–1 and 1–2
            // and three panels laid out with an unrotated quaternion.
            if (dress != null)
                saved.Garments.Add(Collaboration.Create(new Message
                {
                    Garment = "workbench", Payload = DressCodec.Capture(dress),
                    Topology = new List<SeamTopology> { new SeamTopology { A = 0, B = 1 }, new SeamTopology { A = 1, B = 2 } },
                    Layout = Enumerable.Range(0, 3).Select(i => new PanelLayout { Index = i, Rotation = new WireRotation { W = 1 } }).ToList()
                }));
            return saved;
        }

        DressState Dress(bool complete)
        {
            // Bodice panels front and back plus the skirt panel give three panels, which match the
            // three panel states.
            var bodice = Asset(new BodiceDefinition { GUID = "B1" });
            bodice.variations.Add(new GarmentVariation { panels = { "front", "back" } });
            var skirt = Asset(new SkirtDefinition { GUID = "S1" });
            skirt.variations.Add(new GarmentVariation { panels = { "skirt" } });
            var dress = new DressState { bodiceDefinition = bodice, skirtDefinition = skirt, mannequinDisplayColor = MannequinDisplayColor.Beige, sewingComplete = complete };
            // complete marks every panel cut, placed and stitched and every join stitched;
            // otherwise none are.
            for (int i = 0; i < 3; i++)
                dress.panelStates.Add(new PanelState { fabric = cloth, hasBeenCut = complete, placedOnMannequin = complete, hasBeenStitched = complete, grainQuality = 1 });
            for (int i = 0; i < 2; i++) dress.joinStates.Add(new PanelJoinState { hasBeenStitched = complete, accuracy = 1 });
            return dress;
        }

        // This plugin joins a host in this process as a player does on the title's Co-op page.
        void JoinRawHost(Snapshot saved)
        {
            // Port 0 lets the raw host take any free port, and saved may be null for an empty
            // session.
            rawHost = new SessionHost(IPAddress.Loopback, 0, Key, plugin.Fingerprint, true, HostCredential, saved);
            // The partner connects as host with the credential before the plugin joins.
            partner = new SessionClient("127.0.0.1", rawHost.Port, Key, plugin.Fingerprint, "host", HostCredential, Guid.NewGuid().ToString("N"));
            partnerView = partner.Welcome.State;
            Press("Co-op");
            Press("Join on LAN or VPN");
            // Waits until EnginePlayer.Field succeeds for the address with the raw host's port in
            // field 1 and the key in field 2.
            Until(() => EnginePlayer.Field(1, "127.0.0.1:" + rawHost.Port) && EnginePlayer.Field(2, Key));
            Press("Join");
            Until(() => plugin.Work.Connected);
        }

        // This plugin hosts its saved shop as a player does on the title's Co-op page, and the
        // partner joins it.
        void Host(Snapshot saved)
        {
            // Writes the live save that hosting opens.
            new CampaignStore(Path.Combine(Paths.ConfigPath, "DressmakerCoop", "campaign.save")).Save(saved);
            Press("Co-op");
            Press("Host on LAN or VPN");
            Until(() => plugin.Work.Connected && plugin.Server != null);
            // The partner joins the plugin's server as guest, with no credential.
            partner = new SessionClient("127.0.0.1", plugin.Server.Port, Key, plugin.Fingerprint, "guest", null, Guid.NewGuid().ToString("N"));
            partnerView = partner.Welcome.State;
            Press("Open the shared shop");
            Settled();
        }

        void Settled()
        {
            // Waits until the shop is open, the profile swap is done, the campaign isn't frozen
            // and no request is claimed.
            Until(() => plugin.Campaign.Active && !plugin.Work.Profile.Busy && !plugin.Campaign.Frozen && plugin.Campaign.Current.Busy == null);
        }

        bool PartnerSeesMeInShop()
        {
            // Looks for a player other than the partner whose cursor reports being in the shop.
            return partnerView.Players.Any(p => p.Id != partner.Welcome.Player && p.Cursor != null && p.Cursor.InShop);
        }

        void Press(string label) => Until(() => EnginePlayer.Click(label));

        // A button of the co-op panel that F8 opens.
        void Choose(string label)
        {
            // Describe lists each button as "button: " and its label on its own line, so the
            // newline stops a match on a longer label that starts the same way.
            Until(() => EnginePlayer.Describe().Contains("button: " + label + Environment.NewLine));
            PluginStage.Tap(label);
        }

        // Runs frames until done, while the partner keeps its seat and reports where it is.
        void Until(Func<bool> done)
        {
            // MinValue makes the first presence go out on the first frame.
            var presence = DateTime.MinValue;
            // The third argument joins the campaign and work error texts; the callback runs on
            // each frame.
            PluginStage.Until(done, 20, () => plugin.Campaign.Error + plugin.Work.Error, () =>
            {
                // After the partner is disposed and cleared, presence stops.
                if (partner == null || DateTime.UtcNow <= presence) return;
                presence = DateTime.UtcNow.AddMilliseconds(100);
                // The reply to each presence carries the partner's current state.
                partnerView = partner.Send(new Message { Kind = "presence", Cursor = new CursorPresence { Screen = "Shop", X = .5f, Y = .5f, InShop = true } }).State;
            });
        }
    }
}
