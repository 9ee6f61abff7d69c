/*
 * Runs the courier plugin in the PatternCutting scene against a relay in the same process. Link
 * codes from LinkCode seal and open each message, and a topic carries the messages. PartySends
 * publishes party gold totals to that topic. OpenShop writes an optional saved SoloState, loads
 * the scene and adds a new CourierAddon. The tests then read the saved file, the relay or the
 * player's gold. Dispose destroys the plugin, removes its Harmony patches and closes the stage, so
 * each test starts unpatched.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Framework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static PluginStage;

namespace DressmakerCourier.Tests
{
    // The courier plugin in the stand-in shop against the relay stand-in on 127.0.0.1, started in
    // this process once: the courier reads DRESSMAKER_COURIER_RELAY when its type is first used.
    [Collection("Engine")]
    public sealed class CourierTests : IDisposable
    {
        /// <summary>
        /// Assigned once in the static constructor, which runs before any test in the class.
        /// </summary>
        static readonly RelayServer relay;
        static CourierTests()
        {
            relay = new RelayServer(0);
            Environment.SetEnvironmentVariable("DRESSMAKER_COURIER_RELAY", relay.Address);
        }

        GameObject plugin;

        [Fact]
        public void PastedCodeIsProbedAndStoredWithGoldAlreadySentAsBaselineAndUnlinkRemovesIt()
        {
            var link = LinkCode.Create();
            PartySends(link, 250);
            OpenShop(null);
            Paste(link.Code);
            Until(() => Saved().Code != null);
            Assert.Equal((link.Code, 250L), (Saved().Code, Saved().Credited));
            Until(() => EnginePlayer.Describe().Contains("Unlink"));
            Tap("Unlink");
            Assert.Null(Saved().Code);
        }

        [Fact]
        public void TruncatedCodeIsRefused()
        {
            OpenShop(null);
            // The first 50 characters of a valid code.
            Paste(LinkCode.Create().Code.Substring(0, 50));
            EnginePlayer.Frame();
            Assert.Contains("That is not a courier link code", EnginePlayer.Describe());
        }

        [Fact]
        public void FinishedDressReachesTheRelayAndOpensOnlyWithTheLinksCode()
        {
            var link = LinkCode.Create();
            OpenShop(new SoloState { Code = link.Code, ShopId = "solo-test" });
            var dress = new GameObject("Dress").AddComponent<Dress>();
            dress.Initialize(new DressState(), false, null);
            GameManager.Instance.activeDress = dress;
            SingletonBehaviour<MannequinScene>.Instance.FinishDress();
            Relay.Message[] sent = null;
            // Polls the link's topic until some message opens with this link to a report of one
            // dress.
            Until(() => (sent = new Relay(relay.Address, link.Topic).Poll().ToArray())
                .Any(m => Json.Decode<Totals>(link.Open(m.Text)).Dresses == 1));
            var report = Json.Decode<Totals>(link.Open(sent.Last().Text));
            Assert.Equal((Totals.Shop, "solo-test", 1), (report.From, report.ShopId, report.Dresses));
            // A freshly created, different link opens none of the messages.
            Assert.All(sent, m => Assert.Null(LinkCode.Create().Open(m.Text)));
        }

        // 1000 is the highest total; the later 400 is stale and must neither lower it nor pay twice.
        [Fact]
        public void PartyGoldIsCreditedOnceAndALowerMessageDoesNotLowerIt()
        {
            var link = LinkCode.Create();
            PartySends(link, 300, 1000, 400);
            // Baseline 300; the highest total is 1000, so the expected gain is 1000 - 300 = 700.
            OpenShop(new SoloState { Code = link.Code, ShopId = "solo-test", Credited = 300 });
            int before = PlayerProgress.Current.gold;
            Until(() => PlayerProgress.Current.gold != before);
            // After the first gold change, the test waits another 2.5 seconds so the later 400 can
            // arrive and is seen to change nothing.
            var settle = DateTime.UtcNow.AddSeconds(2.5);
            Until(() => DateTime.UtcNow > settle);
            Assert.Equal(before + 700, PlayerProgress.Current.gold);
            Assert.Equal(1000, Saved().Credited);
        }

        static void PartySends(LinkCode link, params long[] totals)
        {
            foreach (long gold in totals)
                new Relay(relay.Address, link.Topic).Publish(link.Seal(Json.Encode(new Totals { From = Totals.Party, Gold = gold })));
        }

        // The shop scene with a fresh save loaded, and the courier plugin on its own object, as the Launcher has them.
        void OpenShop(SoloState saved)
        {
            Prepare("courier");
            // The saved state is written before the plugin is added, so the plugin finds it on
            // load.
            if (saved != null) File.WriteAllBytes(SoloPath, Json.Encode(saved));
            PlayerProgress.Current = new PlayerProgress();
            SceneManager.LoadScene("PatternCutting");
            // The object name matches the Harmony id that Dispose unpatches.
            plugin = new GameObject("local.dressmaker.courier");
            UnityEngine.Object.DontDestroyOnLoad(plugin);
            plugin.AddComponent<CourierAddon>();
            EnginePlayer.Frame();
        }

        static void Paste(string text)
        {
            Tap("Courier");
            // Field 1 receives the pasted text.
            EnginePlayer.Field(1, text);
            Tap("Link");
        }

        static string SoloPath => Path.Combine(Paths.ConfigPath, "DressmakerCourier.json");
        static SoloState Saved() => Json.Decode<SoloState>(File.ReadAllBytes(SoloPath));

        // The plugin patches FinishDress in Awake and never unpatches; each test's plugin gets its own patch.
        public void Dispose()
        {
            if (plugin != null) UnityEngine.Object.Destroy(plugin);
            // Only patches under this id are removed.
            new Harmony("local.dressmaker.courier").UnpatchAll("local.dressmaker.courier");
            Close(null);
        }
    }
}
