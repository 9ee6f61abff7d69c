using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using BepInEx;
using DressmakerCoop.Plugin;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace DressmakerCoop.Tests
{
    // The shared shop as a player meets it: one plugin in this process on the stand-in game, its
    // partner a plain session client (the other player's game) on 127.0.0.1.
    [Collection("Engine")]
    public sealed class CampaignTests : IDisposable
    {
        const string Key = "campaign-tests-key-0123456789", HostCredential = "raw-host";
        readonly string root = Path.Combine(Path.GetTempPath(), "coop-campaign-" + Guid.NewGuid().ToString("N"));
        readonly List<Object> assets = new List<Object>();
        readonly GameObject holder;
        readonly CoopPlugin plugin;
        readonly Fabric cloth;
        readonly QuestDefinition quest;
        SessionHost rawHost;
        SessionClient partner;
        Snapshot partnerView;

        public CampaignTests()
        {
            Paths.SetRoot(root);
            EnginePlayer.DataRoot = Path.Combine(root, "PersistentData");
            Directory.CreateDirectory(EnginePlayer.DataRoot);
            EnginePlayer.SceneBuilder = StandInScenes.Build;
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "local.dressmaker.coop.cfg"),
                "[Session]\nPort = 0\nKey = " + Key + "\nBindAddress = 127.0.0.1\n");
            cloth = Asset(new Fabric { GUID = "F1", cost = 4 });
            quest = Asset(new QuestDefinition { GUID = "Q1", questGiverCharacter = Asset(new CharacterDefinition { GUID = "C1" }) });
            MannequinDisplayColor.Beige = Asset(new MannequinDisplayColor { GUID = "M1" });
            holder = new GameObject("coop");
            Object.DontDestroyOnLoad(holder);
            plugin = holder.AddComponent<CoopPlugin>();
            SceneManager.LoadScene("TitleScreen");
            EnginePlayer.Frame();
        }

        public void Dispose()
        {
            partner?.Dispose();
            Object.DestroyImmediate(holder);
            rawHost?.Dispose();
            SceneManager.LoadScene("Empty");
            foreach (var asset in assets) Object.DestroyImmediate(asset);
            MannequinDisplayColor.Beige = null;
            PlayerProgress.Current = null;
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        [Fact]
        public void EnteringFromTheOwnShopSwapsInTheCampaignProfileAndLeavingRestoresTheOwn()
        {
            File.WriteAllText(Path.Combine(EnginePlayer.DataRoot, "player1.json"), "{\"playerName\":\"Ada\",\"gold\":123}");
            byte[] save = File.ReadAllBytes(Path.Combine(EnginePlayer.DataRoot, "player1.json"));
            JoinRawHost(null);
            Press("Back");
            Press("Play");
            Press("Slot 1");
            Until(() => GameManager.HasInstance);
            PlayerProgress own = PlayerProgress.Current;
            DressState dress = Dress(false);
            Dress model = Object.Instantiate(GameManager.Instance.dressPrefab);
            GameManager.Instance.activeDress = model;
            model.Initialize(dress, false, null);
            GameManager.Instance.StartCoroutine(model.LoadDresStateAsync());
            string ownDress = DressCodec.Capture(dress);

            partner.Send(new Message { Kind = "campaign_start", Campaign = Saved(null).Campaign });
            EnginePlayer.Key("F8");
            Choose("Enter shared shop");
            Until(() => plugin.Campaign.Active && !plugin.Work.Profile.Busy && PartnerSeesMeInShop());
            Assert.NotSame(own, PlayerProgress.Current);
            CampaignCodec.RequireCampaign(PlayerProgress.Current);
            Assert.Equal(100, PlayerProgress.Current.gold);

            Choose("Return to my personal shop");
            Until(() => !plugin.Work.Profile.Active);
            Assert.Same(own, PlayerProgress.Current);
            Assert.Equal(ownDress, DressCodec.Capture(GameManager.Instance.activeDress.state));
            Assert.Equal(save, File.ReadAllBytes(Path.Combine(EnginePlayer.DataRoot, "player1.json")));
        }

        [Fact]
        public void GuestEntersOnItsOwnAndComesBackFromTheTitleToTheSameCampaign()
        {
            JoinRawHost(Saved(null));
            Until(() => plugin.Campaign.Active);
            Press("Quit to title");
            Until(() => !plugin.Campaign.Active && !GameManager.HasInstance);
            Press("Co-op");
            Press("Go to the shared shop");
            Until(() => plugin.Campaign.Active && !plugin.Work.Profile.Busy);
            Assert.Equal("c0ffee", plugin.Campaign.Current.Id);
            CampaignCodec.RequireCampaign(PlayerProgress.Current);
            Assert.False(File.Exists(Path.Combine(EnginePlayer.DataRoot, "player87.json")));
        }

        T Asset<T>(T asset) where T : Object
        {
            assets.Add(asset);
            return asset;
        }

        // A saved shared shop: 100 coins, the cloth in its catalog, and what shape adds.
        Snapshot Saved(Action<PlayerProgress, CampaignState> shape)
        {
            var progress = CampaignCodec.Fresh();
            progress.gold = 100;
            progress.unlockedFabrics.Add(cloth);
            var campaign = CampaignCodec.Capture("c0ffee", progress);
            shape?.Invoke(progress, campaign);
            return new Snapshot { Campaign = campaign };
        }

        DressState Dress(bool complete)
        {
            var bodice = Asset(new BodiceDefinition { GUID = "B1" });
            bodice.variations.Add(new GarmentVariation { panels = { "front", "back" } });
            var skirt = Asset(new SkirtDefinition { GUID = "S1" });
            skirt.variations.Add(new GarmentVariation { panels = { "skirt" } });
            var dress = new DressState { bodiceDefinition = bodice, skirtDefinition = skirt, mannequinDisplayColor = MannequinDisplayColor.Beige, sewingComplete = complete };
            for (int i = 0; i < 3; i++)
                dress.panelStates.Add(new PanelState { fabric = cloth, hasBeenCut = complete, placedOnMannequin = complete, hasBeenStitched = complete, grainQuality = 1 });
            for (int i = 0; i < 2; i++) dress.joinStates.Add(new PanelJoinState { hasBeenStitched = complete, accuracy = 1 });
            return dress;
        }

        // This plugin joins a host in this process as a player does on the title's Co-op page.
        void JoinRawHost(Snapshot saved)
        {
            rawHost = new SessionHost(IPAddress.Loopback, 0, Key, plugin.Fingerprint, true, HostCredential, saved);
            partner = new SessionClient("127.0.0.1", rawHost.Port, Key, plugin.Fingerprint, "host", HostCredential, Guid.NewGuid().ToString("N"));
            partnerView = partner.Welcome.State;
            Press("Co-op");
            Press("Join on LAN or VPN");
            Until(() => EnginePlayer.Field(1, "127.0.0.1:" + rawHost.Port) && EnginePlayer.Field(2, Key));
            Press("Join");
            Until(() => plugin.Work.Connected);
        }

        bool PartnerSeesMeInShop()
        {
            return partnerView.Players.Any(p => p.Id != partner.Welcome.Player && p.Cursor != null && p.Cursor.InShop);
        }

        void Press(string label)
        {
            Until(() => EnginePlayer.Click(label));
        }

        // A button of the co-op panel that F8 opens.
        void Choose(string label)
        {
            Until(() => EnginePlayer.Describe().Contains("button: " + label + Environment.NewLine));
            EnginePlayer.Click(label);
            EnginePlayer.Frame();
        }

        // Runs frames until done, while the partner keeps its seat and reports where it is.
        void Until(Func<bool> done)
        {
            var limit = DateTime.UtcNow.AddSeconds(20);
            var presence = DateTime.MinValue;
            while (!done())
            {
                if (DateTime.UtcNow > limit) throw new TimeoutException(EnginePlayer.Describe() + plugin.Campaign.Error + plugin.Work.Error);
                if (partner != null && DateTime.UtcNow > presence)
                {
                    presence = DateTime.UtcNow.AddMilliseconds(100);
                    partnerView = partner.Send(new Message { Kind = "presence", Cursor = new CursorPresence { Screen = "Shop", X = .5f, Y = .5f, InShop = true } }).State;
                }
                EnginePlayer.Frame();
                Thread.Sleep(5);
            }
        }
    }
}
