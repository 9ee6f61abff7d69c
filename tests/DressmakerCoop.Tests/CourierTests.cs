using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using UnityEngine;
using Xunit;

namespace DressmakerCourier.Tests
{
    // The courier against the relay stand-in on 127.0.0.1, started in this process once: the
    // courier reads DRESSMAKER_COURIER_RELAY when its type is first used.
    [Collection("Engine")]
    public sealed class CourierTests : IDisposable
    {
        static readonly RelayServer relay;
        static CourierTests()
        {
            relay = new RelayServer(0);
            Environment.SetEnvironmentVariable("DRESSMAKER_COURIER_RELAY", relay.Address);
        }

        GameObject game, shop;

        [Fact]
        public void PastedCodeIsProbedAndStoredWithGoldAlreadySentAsBaseline()
        {
            var link = LinkCode.Create();
            PartySends(link, 250);
            OpenShop(null);
            Paste(link.Code);
            Until(() => Saved().Code != null);
            Assert.Equal(link.Code, Saved().Code);
            Assert.Equal(250, Saved().Credited);
        }

        [Fact]
        public void TruncatedCodeIsRefused()
        {
            OpenShop(null);
            Paste(LinkCode.Create().Code.Substring(0, 50));
            EnginePlayer.Frame();
            Assert.Contains("That is not a courier link code", EnginePlayer.Describe());
        }

        [Fact]
        public void ReportReachesTheRelayAndOpensOnlyWithTheLinksCode()
        {
            var link = LinkCode.Create();
            var courier = new Courier();
            courier.Use(link, "shop-a", 3);
            courier.Start();
            try
            {
                Relay.Message sent = null;
                Until(() => (sent = new Relay(relay.Address, link.Topic).Poll().FirstOrDefault()) != null);
                var report = Json.Decode<Totals>(link.Open(sent.Text));
                Assert.Equal((Totals.Shop, "shop-a", 3), (report.From, report.ShopId, report.Dresses));
                Assert.Null(LinkCode.Create().Open(sent.Text));
            }
            finally { courier.Stop(); }
        }

        // 1000 is the highest total; the later 400 is stale and must neither lower it nor pay twice.
        [Fact]
        public void PartyGoldIsCreditedOnceAndALowerMessageDoesNotLowerIt()
        {
            var link = LinkCode.Create();
            PartySends(link, 300, 1000, 400);
            OpenShop(new SoloState { Code = link.Code, ShopId = "solo-test", Credited = 300 });
            int before = PlayerProgress.Current.gold;
            Until(() => PlayerProgress.Current.gold != before);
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

        // A single-player game with a save loaded, and the courier plugin on its own object.
        void OpenShop(SoloState saved)
        {
            Paths.SetRoot(Path.Combine(Path.GetTempPath(), "courier-" + Guid.NewGuid().ToString("N")));
            if (saved != null) File.WriteAllBytes(SoloPath, Json.Encode(saved));
            game = new GameObject("GameManager");
            game.AddComponent<GameManager>();
            PlayerProgress.Current = new PlayerProgress();
            shop = new GameObject("DressmakerCourier");
            shop.AddComponent<CourierAddon>();
            EnginePlayer.Frame();
        }

        static void Paste(string text)
        {
            EnginePlayer.Click("Courier");
            EnginePlayer.Frame();
            EnginePlayer.Field(1, text);
            EnginePlayer.Click("Link");
            EnginePlayer.Frame();
        }

        static string SoloPath => Path.Combine(Paths.ConfigPath, "DressmakerCourier.json");
        static SoloState Saved() => Json.Decode<SoloState>(File.ReadAllBytes(SoloPath));

        static void Until(Func<bool> done)
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out");
                Thread.Sleep(15);
                EnginePlayer.Frame();
            }
        }

        public void Dispose()
        {
            if (shop != null) UnityEngine.Object.Destroy(shop);
            if (game != null) UnityEngine.Object.Destroy(game);
            EnginePlayer.Frame();
        }
    }
}
