using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using DressmakerCoop;
using Framework;
using HarmonyLib;
using UnityEngine;

namespace DressmakerCourier
{
    // Links this shop to the Sword Coast party's courier: finished dresses are
    // reported to the party, and the gold the party sends home is added to the
    // shop, either in single-player or through the co-op add-on's shared shop.
    [BepInDependency(CoopGuid, BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin("local.dressmaker.courier", "Dressmaker Courier", "0.9.1")]
    public sealed class CourierAddon : BaseUnityPlugin
    {
        const string CoopGuid = "local.dressmaker.coop";
        internal static CourierAddon Instance;

        bool coopPresent;
        bool coopTooOld;
        SoloState solo;
        string soloPath;

        readonly Courier courier = new Courier();
        bool open;
        string pasted = "";
        string notice;
        string problem;
        float noticeUntil;
        float nextUpdate;
        float nextCredit;
        Rect window = new Rect(0, 12, 360, 10);

        // Test only: DRESSMAKER_COURIER_TEST_CODE is pasted as the link when a
        // co-op campaign has none yet.
        static readonly string TestCode = Environment.GetEnvironmentVariable("DRESSMAKER_COURIER_TEST_CODE");
        bool testLinked;

        // Co-op only: the credited total last seen for the link, so each rise
        // is announced once.
        long lastCreditedSeen = -1;

        void Awake()
        {
            Instance = this;
            coopPresent = Chainloader.PluginInfos.ContainsKey(CoopGuid);
            // Only the co-op add-on's type is probed, so a co-op install without CoopApi is
            // treated as too old and the courier stays idle.
            coopTooOld = coopPresent && Type.GetType("DressmakerCoop.CoopApi, DressmakerCoop.Plugin") == null;
            soloPath = Path.Combine(Paths.ConfigPath, "DressmakerCourier.json");
            solo = File.Exists(soloPath)
                ? Json.Decode<SoloState>(File.ReadAllBytes(soloPath))
                : new SoloState();
            // A shop id is minted once and saved, so the party sees the same single-player shop
            // across sessions.
            if (solo.ShopId == null)
            {
                solo.ShopId = "solo-" + Guid.NewGuid().ToString("N");
                SaveSolo();
            }

            var harmony = new Harmony("local.dressmaker.courier");
            harmony.Patch(AccessTools.Method(typeof(MannequinScene), "FinishDress"),
                postfix: new HarmonyMethod(typeof(CourierAddon), "Finished"));

            courier.Log = text => Logger.LogInfo(text);
            courier.Start();
            Logger.LogInfo("Courier 0.9.1: " +
                (coopTooOld ? "Dressmaker Co-op is too old; update it to 0.9 or later"
                : coopPresent ? "co-op and single-player shops" : "single-player shop"));
            var healthCheck = new Thread(() =>
            {
                try { Http.Send("GET", Courier.Server + "/v1/health", null); Logger.LogInfo("Courier: the relay is reachable."); }
                catch (Exception error) { Logger.LogWarning("Courier: the relay is not reachable from the game: " + error.Message); }
            }) { IsBackground = true, Name = "DressmakerCourier.Check" };
            healthCheck.Start();
        }

        void OnDestroy()
        {
            courier.Stop();
            if (Instance == this) Instance = null;
        }

        void SaveSolo()
        {
            PartyCourier.WriteAtomically(soloPath, Json.Encode(solo));
        }

        bool InCoopGame { get { return coopPresent && !coopTooOld && CoopBridge.InCoopGame; } }

        // Single-player is present whenever a save is loaded and the game is not
        // in co-op; co-op is present only while a campaign is open.
        bool SoloReady
        {
            get { return !coopTooOld && !InCoopGame && GameManager.HasInstance && PlayerProgress.Current != null; }
        }

        static void Finished()
        {
            var me = Instance;
            if (me == null) return;
            // Dresses are counted only while a single-player link exists; in co-op the count comes
            // from CoopBridge.Finished.
            if (me.InCoopGame || me.solo.Code == null) return;   // co-op keeps its own count
            me.solo.Dresses++;
            me.SaveSolo();
        }

        void Update()
        {
            courier.RunPending();
            // Courier.RunPending runs every frame so probe callbacks reach the game promptly, while
            // Tick is throttled to once a second.
            if (Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + 1f;
            try { Tick(); }
            catch (Exception error) { problem = error.Message; Logger.LogError(error); }
        }

        void Tick()
        {
            if (coopTooOld) { courier.Use(null, null, 0); return; }
            if (InCoopGame)
            {
                // Outside the campaign the courier is idle.
                if (!CoopBridge.InCampaign) { courier.Use(null, null, 0); return; }
                string id;
                string code = CoopBridge.Code(out id);
                // testLinked makes the test code paste happen at most once per session, even if
                // linking fails.
                if (code == null && TestCode != null && !testLinked) { testLinked = true; Pair(TestCode); }
                courier.Use(LinkCode.Parse(code), CoopBridge.CampaignId, CoopBridge.Finished);

                Totals state = courier.Party;
                long credited = CoopBridge.Credited(id);
                // The first reading after a link appears only sets the baseline, because
                // lastCreditedSeen starts at -1.
                if (lastCreditedSeen >= 0 && credited > lastCreditedSeen)
                    Notify("The party sent " + (credited - lastCreditedSeen) + " gold home from the Sword Coast.");
                // Without a link the seen total is reset to -1, so relinking does not announce the
                // old credited total as new gold.
                lastCreditedSeen = id == null ? -1 : credited;
                // The full party total is sent, not the difference, so a repeated or late Credit
                // call cannot add the same gold twice.
                if (state != null && id != null && state.Gold > credited && Time.unscaledTime >= nextCredit)
                {
                    // Credit is asynchronous; the 10 second spacing stops a new request going out
                    // every tick while the credited total has not yet risen.
                    nextCredit = Time.unscaledTime + 10f;
                    long total = state.Gold;
                    CoopBridge.Credit(id, total, error =>
                    {
                        // campaign_busy is not shown to the player; the request is made again
                        // after the spacing.
                        if (error != null && error != "campaign_busy")
                            problem = "Could not add the gold: " + error;
                        else if (error == null)
                            Logger.LogInfo("Courier: credited the shared shop up to " + total + " gold from the party.");
                    });
                }
                return;
            }
            // Leaving co-op drops the credited baseline, so coming back starts a fresh baseline.
            lastCreditedSeen = -1;
            if (!SoloReady) { courier.Use(null, null, 0); return; }
            courier.Use(LinkCode.Parse(solo.Code), solo.ShopId, solo.Dresses);
            Totals partyTotals = courier.Party;
            if (partyTotals != null && solo.Code != null && partyTotals.Gold > solo.Credited)
            {
                // earned is what the party sent beyond the last credit, for example a total of
                // 1500 after 1200 was credited gives 300.
                long earned = partyTotals.Gold - solo.Credited;
                // The game takes an int, so a single payout is capped at 100000000; the remainder
                // is not paid later because Credited moves to the full total.
                GameManager.Instance.AddGold((int)Math.Min(earned, 100000000));
                // Credited is saved straight after the payout so a restart does not pay the same
                // gold again.
                solo.Credited = partyTotals.Gold;
                SaveSolo();
                Notify("The party sent " + earned + " gold home from the Sword Coast.");
            }
        }

        void Notify(string text)
        {
            notice = text;
            noticeUntil = Time.unscaledTime + 8f;
            Logger.LogInfo(text);
        }

        void Pair(string text)
        {
            LinkCode link = LinkCode.Parse(text);
            if (link == null) { problem = "That is not a courier link code. It starts with " + LinkCode.Prefix; return; }
            problem = "Checking the link...";
            // The mode is captured now because the callback runs on a later frame, after the relay
            // answers.
            bool coop = InCoopGame;
            // The probe reads the channel before the link is stored, so gold already sent becomes
            // the baseline rather than a payout.
            courier.Probe(link, (totals, error) =>
            {
                if (error != null) { problem = "Could not reach the relay (" + error + "). Try again in a moment."; return; }
                // Gold the party had already sent before linking is the
                // baseline and is not credited.
                long baseline = totals == null ? 0 : totals.Gold;
                if (coop)
                    CoopBridge.SetLink(link.Id, link.Code, baseline, e => problem = e == null ? null : "Could not save the link: " + e);
                else
                {
                    solo.Code = link.Code;
                    solo.Credited = baseline;
                    // A new link restarts the single-player dress count at zero.
                    solo.Dresses = 0;
                    SaveSolo();
                    problem = null;
                }
                pasted = "";
                Notify(totals == null ? "Linked. The party's courier has not reported yet."
                                      : "Linked to the party's courier.");
            });
        }

        void Unpair()
        {
            if (InCoopGame)
            {
                string id;
                CoopBridge.Code(out id);
                if (id != null) CoopBridge.RemoveLink(id, e => { if (e != null) problem = e; });
            }
            else
            {
                solo.Code = null;
                SaveSolo();
            }
        }

        void OnGUI()
        {
            // The interface is scaled by screen height relative to 900 pixels, clamped between 1x
            // and 3x, and the width is divided back so placement stays right-aligned.
            float scale = Mathf.Clamp(Screen.height / 900f, 1f, 3f);
            Matrix4x4 old = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            float wide = Screen.width / scale;

            if (!open)
            {
                if (GUI.Button(new Rect(wide - 112, 12, 100, 26), "Courier")) open = true;
            }
            else
            {
                // The window is pinned to the right edge every frame, so a horizontal drag does
                // not stick.
                window.x = wide - window.width - 12;
                window = GUILayout.Window(3520, window, Draw, "Sword Coast courier");
            }
            if (notice != null && Time.unscaledTime < noticeUntil)
                GUI.Box(new Rect(wide / 2 - 220, 12, 440, 28), notice);
            GUI.matrix = old;
        }

        void Draw(int id)
        {
            Totals total = courier.Party;
            bool linked = courier.Linked;

            if (coopTooOld) GUILayout.Label("Update Dressmaker Co-op to 0.9 or later to use the courier.");
            else if (InCoopGame && !CoopBridge.InCampaign)
                GUILayout.Label("Open the shared shop to use the courier.");
            else if (!InCoopGame && !SoloReady)
                GUILayout.Label("Load a game to use the courier.");
            else if (!linked)
            {
                GUILayout.Label("Paste the link code from the Baldur's Gate courier:");
                pasted = GUILayout.TextField(pasted, 64);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Paste")) pasted = GUIUtility.systemCopyBuffer ?? "";
                if (GUILayout.Button("Link")) Pair(pasted);
                GUILayout.EndHorizontal();
            }
            else
            {
                GUILayout.Label(total == null ? "Linked. Waiting to hear from the party..."
                                              : "Linked. Last heard from the party " + Ago(total.At) + ".");
                GUILayout.Label("Gold sent home by the party: " + (total == null ? "-" : total.Gold.ToString()));
                GUILayout.Label("Dresses finished: " + courier.Dresses + "    Robes sent to the party: " +
                                (total == null ? "-" : total.Robes.ToString()));
                if (courier.Problem != null) GUILayout.Label(courier.Problem);
                if (GUILayout.Button("Unlink")) Unpair();
            }
            if (problem != null) GUILayout.Label(problem);
            if (GUILayout.Button("Close")) open = false;
            GUI.DragWindow();
        }

        static string Ago(long at)
        {
            double seconds = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(at)).TotalSeconds;
            if (seconds < 90) return "just now";
            // Below 90 minutes the age is shown in minutes, for example 5400 seconds is "90
            // minutes" and 5401 shows "1 hours ago".
            if (seconds < 3600 * 1.5) return (int)(seconds / 60) + " minutes ago";
            return (int)(seconds / 3600) + " hours ago";
        }
    }

    [DataContract]
    sealed class SoloState
    {
        [DataMember] public string Code;
        [DataMember] public string ShopId;
        [DataMember] public long Credited;
        [DataMember] public int Dresses;
    }

    // Everything the co-op add-on exposes, in one place.
    static class CoopBridge
    {
        public static bool InCoopGame { get { return CoopApi.InCoopGame; } }
        public static bool InCampaign { get { return CoopApi.InCampaign; } }
        public static string CampaignId { get { return CoopApi.CampaignId; } }
        public static int Finished { get { return CoopApi.FinishedDresses; } }

        // The first stored link, if there is one.
        public static string Code(out string id)
        {
            // Only links whose stored code parses count; the first of those is used.
            foreach (string candidate in CoopApi.LinkIds)
            {
                string code = CoopApi.LinkCode(candidate);
                if (LinkCode.Parse(code) != null) { id = candidate; return code; }
            }
            id = null;
            return null;
        }

        /// <summary>
        /// No link counts as zero credited.
        /// </summary>
        public static long Credited(string id) { return id == null ? 0 : CoopApi.LinkCredited(id); }
        public static void Credit(string id, long total, Action<string> done) { CoopApi.Credit(id, total, done); }
        public static void SetLink(string id, string code, long already, Action<string> done) { CoopApi.SetLink(id, code, already, done); }
        public static void RemoveLink(string id, Action<string> done) { CoopApi.RemoveLink(id, done); }
    }
}
