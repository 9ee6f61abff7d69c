/*
 * Runs a two-player co-op session for the game as a BepInEx plugin. It turns the config entries
 * into an effective mode and starts a background worker thread. That worker either opens a
 * SessionHost and connects to it over loopback, or joins a remote host, then sends batches of
 * presence and queued commands. The worker and the Unity main thread share only volatile fields, a
 * concurrent notice queue and a one-slot reply mailbox. Exchange drops each newest Reply into that
 * slot, and Update takes it out and hands it to the workbench, campaign, cursor and preview
 * components. Every change of mode goes through RestartSession, which stops the old worker, resets
 * the sessions and calls StartSession again. An F8-toggled IMGUI panel and toasts show the status.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Framework;

namespace DressmakerCoop.Plugin
{
    [BepInPlugin("local.dressmaker.coop", "Dressmaker Co-op", "0.9.1")]
    public sealed class CoopPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this plugin. The static
        /// Harmony prefix AllowPhotoAction reads it and allows every photo action while it is null.
        /// </summary>
        internal static CoopPlugin Instance;
        /// <summary>
        /// Starts true only outside runtime checks when the mode setting is Disabled. Notify clears
        /// it, so a new message expands the legacy panel.
        /// </summary>
        private bool collapsed;
        internal Workbench Work;
        internal CampaignSession Campaign;
        internal SharedCursors Cursors;
        internal DesignSync Design;
        private Vector2 campaignScroll;
        /// <summary>
        /// Rectangle of the legacy panel in IMGUI screen pixels (origin top-left). It is recomputed
        /// on each Repaint from the scaled layout and zeroed while the panel is hidden, so the
        /// pointer tests miss it when it is not shown.
        /// </summary>
        private Rect panelRect = new Rect(12f, 12f, 380f, 36f);
        /// <summary>
        /// Last measured height of the scrolled panel contents. The scroll view is sized from it,
        /// and 120 is used until the first repaint measures it.
        /// </summary>
        private float panelContent = 120f;
        /// <summary>
        /// Filled by both the worker thread and the main thread. Update drains it each frame, so
        /// the last message drained becomes the status.
        /// </summary>
        private readonly ConcurrentQueue<string> notices = new ConcurrentQueue<string>();
        private Thread session;
        /// <summary>
        /// Replaced with a fresh event every time StartSession launches a worker. Each worker keeps
        /// its own reference, so setting the field always stops the newest worker only.
        /// </summary>
        private ManualResetEvent stop = new ManualResetEvent(false);
        private readonly SessionSettings settings = new SessionSettings();
        private string fingerprint;
        private bool checking;

        private ConfigEntry<string> modeSetting;
        private ConfigEntry<string> addressSetting;
        private ConfigEntry<string> bindSetting;
        private ConfigEntry<string> keySetting;
        private ConfigEntry<string> nameSetting;
        private ConfigEntry<int> portSetting;
        /// <summary>
        /// Written by the worker thread and read on the main thread. A worker clears it only by
        /// CompareExchange against its own instance.
        /// </summary>
        private volatile SessionClient client;
        private volatile SessionHost host;
        /// <summary>
        /// Auto-reset event; WakeSession sets it so Exchange sends queued commands at once instead
        /// of waiting for the next presence tick.
        /// </summary>
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        /// <summary>
        /// Incremented by the worker on each successful connect. Take receives it, and Update
        /// compares it with observedGeneration to detect reconnects.
        /// </summary>
        private volatile int generation;
        /// <summary>
        /// Used only on the main thread; 0 means no connection has been seen yet.
        /// </summary>
        private int observedGeneration;
        /// <summary>
        /// Latest captured local dress payload, written by Update at most every 0.5 s and read by
        /// Exchange during runtime checks.
        /// </summary>
        private volatile string outgoing;
        private volatile string projectId;
        /// <summary>
        /// One-slot mailbox: Exchange overwrites it, so only the newest reply survives, and Update
        /// swaps it back to null when it consumes it.
        /// </summary>
        private Reply incoming;
        internal readonly PartnerPreview Preview = new PartnerPreview();
        /// <summary>
        /// Payload for the partner preview: either the partner's dress garment or the shared work
        /// in progress, whichever Update chose last.
        /// </summary>
        private string partnerPayload;
        /// <summary>
        /// Stops Update from calling Preview.Apply again on a payload that already failed.
        /// ViewPartner clears it.
        /// </summary>
        private string lastFailedPayload;
        private string lastCaptureError;
        /// <summary>
        /// realtimeSinceStartup value before which Update skips capturing the local dress.
        /// </summary>
        private float captureAt;
        /// <summary>
        /// True only after StartSession launched a worker. It gates cursor drawing, the session
        /// part of Update and both pointer tests.
        /// </summary>
        private bool enabledSession;
        private Harmony patches;
        /// <summary>
        /// During runtime checks it overrides the test role's mode; TakeOver and the join redirect
        /// in Update set it.
        /// </summary>
        internal string TestMode;
        internal SteamLink Steam;
        /// <summary>
        /// Null means Steam mode is parked. OpenSteamLobby or StartSteamGuest set it; leaving,
        /// stopping or connecting directly clears it.
        /// </summary>
        private SteamPlan steamPlan;
        private bool legacyPanel;
        /// <summary>
        /// A Host or Join config starts a worker only once this is true. It is set by the
        /// title-screen choice, saved settings or a takeover, and cleared by StopSession.
        /// </summary>
        private bool directChosen;
        /// <summary>
        /// Set by the worker when it found the partner already hosting. Update persists the address
        /// into the settings and clears it.
        /// </summary>
        private volatile string switchedToJoin;
        private string status = "Connecting...";

        private sealed class SteamPlan
        {
            public bool Host;
            public int Port;
            public string Key;
        }

        /// <summary>
        /// When the first line of a failed connect's error is one of these, the worker gives up.
        /// Any other error is retried with backoff.
        /// </summary>
        private static readonly string[] Rejections = new[]
            { "unauthorized", "build_mismatch", "protocol_mismatch", "hello_required", "invalid_name" };

        internal Coroutine RunWork(IEnumerator routine) { return StartCoroutine(routine); }
        internal void WorkNotice(string message) { notices.Enqueue(message); }
        internal void LogInfo(string message) { Logger.LogInfo(message); }

        // --- on-screen notifications (native-style timed toasts) ---
        internal void Notify(string message) { notices.Enqueue(message); collapsed = false; }

        /// <summary>
        /// Converts the Input System mouse position (origin bottom-left) to IMGUI coordinates by
        /// flipping y. For example, y = 100 on a 1080 px screen becomes 980 before testing the
        /// panel, the conversation window and blocking popups.
        /// </summary>
        internal bool PointerOverOverlay
        {
            get
            {
                if (!enabledSession || RuntimeCheck.Enabled || UnityEngine.InputSystem.Mouse.current == null) return false;
                Vector2 p = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
                Vector2 imgui = new Vector2(p.x, Screen.height - p.y);
                return panelRect.Contains(imgui) || CampaignActions.ConversationRect.Contains(imgui)
                    || CoopPopups.Blocking;
            }
        }

        // Like PointerOverOverlay, but without the blocking popups.
        internal bool PointerOverPanel
        {
            // Same coordinate flip as PointerOverOverlay; it returns false whenever no session is
            // running or a runtime check is active.
            get
            {
                if (!enabledSession || RuntimeCheck.Enabled || UnityEngine.InputSystem.Mouse.current == null) return false;
                Vector2 p = UnityEngine.InputSystem.Mouse.current.position.ReadValue();
                Vector2 imgui = new Vector2(p.x, Screen.height - p.y);
                return panelRect.Contains(imgui) || CampaignActions.ConversationRect.Contains(imgui);
            }
        }
        // Scales with screen height, baselined at 900 px; sizes to 3x.
        private static float PanelScale { get { return Mathf.Clamp(Screen.height / 900f, 1f, 3f); } }
        /// <summary>
        /// Lets the main thread cut short Exchange's wait so queued commands leave immediately.
        /// </summary>
        internal void WakeSession() { wake.Set(); }
        internal int Generation { get { return generation; } }
        internal SessionHost Server { get { return host; } }
        internal string PartnerPayload { get { return partnerPayload; } }
        internal string Status { get { return status; } }

        /// <summary>
        /// Builds the co-op components before binding config, because the bindings and StartSession
        /// read them. The preview events update status, and a failure records the offending
        /// payload.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            UiProbe.Install();
            CoopScreen.Install();
            Work = new Workbench(this);
            Campaign = new CampaignSession(this);
            Cursors = new SharedCursors(this);
            Design = new DesignSync(this);
            modeSetting = Config.Bind("Session", "Mode", "Steam", "Steam (host and invite a Steam friend, or accept their invite), Host or Join (direct LAN/VPN connection), or Disabled. Can also be changed in the co-op panel.");
            Steam = new SteamLink(this);
            addressSetting = Config.Bind("Session", "Address", "127.0.0.1", "Join: the host's LAN/VPN IP address or host name.");
            bindSetting = Config.Bind("Session", "BindAddress", "0.0.0.0", "Host: local address to listen on. 0.0.0.0 accepts LAN/VPN players; 127.0.0.1 accepts only this PC.");
            portSetting = Config.Bind("Session", "Port", 27841, "TCP port. The host must allow it through its firewall.");
            keySetting = Config.Bind("Session", "Key", "", "Same private key on both machines, at least 16 characters. Generate one in the co-op panel.");
            nameSetting = Config.Bind("Session", "PlayerName", "Dressmaker", "Display name, 1-32 characters.");
            Logger.LogInfo("Co-op 0.9.1: shared campaign and cursors; mode=" + (RuntimeCheck.Enabled ? RuntimeCheck.Role : modeSetting.Value));
            // Only a configured Disabled mode starts collapsed; runtime checks always start
            // expanded.
            collapsed = !RuntimeCheck.Enabled && modeSetting.Value == "Disabled";
            Preview.AppliedDress += delegate(string payload)
            {
                status = "Partner dress synced";
                Logger.LogInfo("Partner dress rebuilt and verified (" + payload.Length + " chars)");
            };
            Preview.Failed += delegate(string error)
            {
                status = "Partner dress could not be loaded; see log";
                // Recording the payload that failed keeps Update from reapplying it every frame.
                lastFailedPayload = partnerPayload;
                Logger.LogError(error);
            };
            StartSession();
        }

        /// <summary>
        /// Resolves the effective mode, address, port, key and name, and returns early with a
        /// status when parked, disabled or invalid. Otherwise it launches a worker with copies of
        /// these values, so later config edits do not reach a running worker.
        /// </summary>
        private void StartSession()
        {
            string mode = modeSetting.Value; string address = addressSetting.Value;
            string bind = bindSetting.Value; string key = keySetting.Value; string name = nameSetting.Value;
            int port = portSetting.Value;
            if (RuntimeCheck.Enabled)
            {
                // Two installed instances in one tests directory must not overlap dress
                // directories or listener ports.
                mode = TestMode ?? (RuntimeCheck.Role == "host" ? "Host" : "Join");
                bind = address = "127.0.0.1";
                // Each test instance takes its listener port from the environment, keeping two
                // instances apart.
                port = int.Parse(Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_PORT"));
                // A joining test client may be given a separate port to reach the host on.
                string joinPort = Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_JOIN_PORT");
                // Only a test client joining uses the separate join port; a test host keeps its
                // own port.
                if (RuntimeCheck.Role == "client" && mode == "Join" && !string.IsNullOrEmpty(joinPort))
                    port = int.Parse(joinPort);
                key = "isolated-runtime-check-key";
                name = RuntimeCheck.Role;
            }
            else if (mode == "Steam")
            {
                SteamPlan plan = steamPlan;
                if (plan == null)
                {
                    // Park in Steam mode until the player chooses to host or join; simple couples
                    // should not need to think about ports, keys, IPs or firewalls.
                    Campaign.IsHost = false;
                    status = SteamLink.Ready
                        ? "Play together: host and invite a Steam friend, or accept a friend's invite."
                        : "Start Dressmaker from Steam to play together with a friend.";
                    return;
                }
                // Steam sessions always run over loopback. The host asks for port 0, and Run reads
                // the actual port back from the SessionHost.
                mode = plan.Host ? "Host" : "Join";
                bind = address = "127.0.0.1";
                port = plan.Host ? 0 : plan.Port;
                key = plan.Key;
                string persona = Steam.Persona;
                if (!string.IsNullOrEmpty(persona))
                    name = persona.Length > 32 ? persona.Substring(0, 32) : persona;
            }
            else if ((mode == "Host" || mode == "Join") && !directChosen)
            {
                // Park until the player picks host or join on the title screen, instead of
                // trying to connect to a host that isn't listening yet.
                Campaign.IsHost = false;
                status = "Choose Co-op on the title screen to host or join.";
                return;
            }
            // Set before the Disabled and invalid checks, so those cases also leave IsHost false.
            Campaign.IsHost = mode == "Host";
            if (mode == "Disabled") { status = "Co-op is off. Use Set up co-op to host or join."; return; }
            if (mode != "Host" && mode != "Join") { status = "Invalid session mode " + mode; Logger.LogError(status); return; }
            try
            {
                // Patches are installed once per plugin lifetime; restarts reuse them.
                if (patches == null)
                {
                    patches = new Harmony("local.dressmaker.coop");
                    if (RuntimeCheck.Enabled) RuntimeCheck.Install(this, patches);
                    WorkbenchHooks.Install(patches);
                    CampaignHooks.Install(patches);
                    // A bool Harmony prefix that returns false skips the original method, so
                    // AllowPhotoAction can block these photo-scene actions.
                    foreach (string method in new[] { "ContinueWorking", "SubmitCommission", "SellDress",
                        "ConfirmSell", "GiftDress", "OnGiftCharacterSelected", "ImportDress", "CapturePhoto", "Save" })
                        patches.Patch(AccessTools.Method(typeof(PhotoScene), method),
                            prefix: new HarmonyMethod(typeof(CoopPlugin), "AllowPhotoAction"));
                }
                enabledSession = true;
                status = "Connecting...";
                // The new event is both stored in the field and captured by this worker, so the
                // next RestartSession signals exactly this worker.
                ManualResetEvent halt = stop = new ManualResetEvent(false);
                // The fingerprint is computed on the main thread before the worker starts and
                // passed in by value.
                string build = Fingerprint;
                session = new Thread(() => Run(halt, mode, address, bind, port, key, build, name))
                    { IsBackground = true, Name = "DressmakerCoop.Session" };
                session.Start();
                // The runtime check coroutine starts only once, even across restarts.
                if (RuntimeCheck.Enabled && !checking)
                {
                    checking = true;
                    StartCoroutine(RuntimeCheck.Run(this));
                }
            }
            catch (Exception exception) { status = "Startup failed"; Logger.LogError(exception); if (RuntimeCheck.Enabled) Application.Quit(1); }
        }

        /// <summary>
        /// Hashes the game assembly that defines Dress with SHA-256, hex-encodes it in lowercase
        /// without dashes and prefixes a protocol tag. The result is cached and passed to
        /// SessionHost, SessionClient and Steam.Host.
        /// </summary>
        internal string Fingerprint
        {
            get
            {
                if (fingerprint == null)
                    using (var sha = SHA256.Create())
                    using (var file = File.OpenRead(typeof(Dress).Assembly.Location))
                        fingerprint = "shared-campaign-v6-steam/" + BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
                return fingerprint;
            }
        }

        /// <summary>
        /// True while a workbench profile, a campaign or the partner preview is active; Steam
        /// hosting and the Steam buttons are refused then.
        /// </summary>
        internal bool Busy { get { return Work.Profile.Active || Campaign.Active || Preview.Viewing; } }

        // Play together without typing an IP or sharing a key: Steam pairs the two friends.
        internal void StartSteamHost()
        {
            if (Busy || !SteamLink.Ready) return;
            Snapshot local = null;
            try
            {
                CampaignStore store = Campaign.Store();
                if (File.Exists(store.FilePath)) local = store.Load();
            }
            catch (Exception) { }
            if (local != null && local.Campaign != null)
            {
                string campaign, partner;
                if (Campaign.ReadPartner(out campaign, out partner)
                    && campaign == local.Campaign.Id
                    && partner.StartsWith("steam:", StringComparison.Ordinal))
                {
                    // If the Steam partner already hosts this campaign, join them instead.
                    status = "Checking whether your partner is already hosting this campaign...";
                    Steam.FindHostedCampaign(partner, campaign, delegate(Steamworks.CSteamID lobby)
                    {
                        if (lobby != Steamworks.CSteamID.Nil)
                        {
                            Notify("Your partner is hosting this campaign now, so you are joining them.");
                            Steam.Join(lobby);
                        }
                        else OpenSteamLobby();
                    });
                    return;
                }
            }
            OpenSteamLobby();
        }

        private void OpenSteamLobby()
        {
            // Generates a fresh key and saves Steam mode, then restarts so the worker hosts on
            // loopback with port 0. Steam.Host gets a callback that reads the live host port,
            // which stays 0 until the worker has opened its listener.
            string key = SessionSettings.Generate();
            steamPlan = new SteamPlan { Host = true, Key = key };
            modeSetting.Value = "Steam"; Config.Save();
            RestartSession();
            Steam.Host(key, Fingerprint, delegate
            {
                SessionHost s = host;
                return s != null ? s.Port : 0;
            });
        }

        internal void StartSteamGuest(int port, string key, string partner)
        {
            steamPlan = new SteamPlan { Host = false, Port = port, Key = key };
            modeSetting.Value = "Steam"; Config.Save();
            RestartSession();
            Notify("Joining " + (partner ?? "your friend") + "'s co-op session through Steam.");
        }

        /// <summary>
        /// Clearing the plan makes the following restart park in Steam mode.
        /// </summary>
        internal void LeaveSteam()
        {
            Steam.Leave();
            steamPlan = null;
            RestartSession();
        }

        internal bool SteamHosting { get { return steamPlan != null && steamPlan.Host; } }
        internal bool SteamGuest { get { return steamPlan != null && !steamPlan.Host; } }

        // ---- state for the native Co-op screen ----
        internal string Mode { get { return modeSetting.Value; } }
        internal string DirectAddress { get { return addressSetting.Value; } }
        internal string DirectKey { get { return keySetting.Value; } }
        internal int DirectPort { get { return portSetting.Value; } }
        internal string DirectBind { get { return bindSetting.Value; } }
        internal string PlayerName { get { return nameSetting.Value; } }
        internal bool SessionRunning { get { return enabledSession; } }

        /// <summary>
        /// Leaves any Steam session first. The address is saved only when joining, the port only
        /// when it lies in 1..65535, and the name only when non-empty; the key is always replaced.
        /// directChosen lets the restart actually connect.
        /// </summary>
        internal void ConnectDirect(bool asHost, string address, string key, string name, int port = 0)
        {
            if (steamPlan != null) { Steam.Leave(); steamPlan = null; }
            modeSetting.Value = asHost ? "Host" : "Join";
            if (!asHost) addressSetting.Value = (address ?? "").Trim();
            if (port > 0 && port <= 65535) portSetting.Value = port;
            keySetting.Value = (key ?? "").Trim();
            if (!string.IsNullOrEmpty(name)) nameSetting.Value = name.Trim();
            Config.Save();
            directChosen = true;
            Logger.LogInfo("Co-op " + modeSetting.Value + " chosen on the title screen");
            RestartSession();
        }

        /// <summary>
        /// With directChosen cleared and no Steam plan, the restart parks instead of reconnecting.
        /// </summary>
        internal void StopSession()
        {
            if (steamPlan != null) { Steam.Leave(); steamPlan = null; }
            directChosen = false;
            RestartSession();
        }

        /// <summary>
        /// explorer.exe with /select opens the BepInEx folder with the log file highlighted; a
        /// failure is shown as a toast.
        /// </summary>
        internal void OpenLogFolder()
        {
            try
            {
                Process.Start("explorer.exe", "/select,\"" + Path.Combine(Paths.BepInExRootPath, "LogOutput.log") + "\"");
            }
            catch (Exception exception)
            {
                CoopUi.Toast("Could not open the log folder: " + exception.Message);
            }
        }

        /// <summary>
        /// Shows the Steam controls for the three states: no plan, hosting or guest. The host's
        /// invite button stays enabled while busy, but stop and leave follow Busy.
        /// </summary>
        private void DrawSteam()
        {
            GUIStyle label = new GUIStyle(GUI.skin.label) { wordWrap = true };
            if (!SteamLink.Ready)
            {
                GUILayout.Label("Steam is not running. Start Dressmaker from Steam to play with a friend.", label);
                return;
            }
            GUI.enabled = !Busy;
            if (steamPlan == null)
            {
                if (GUILayout.Button("Host and invite a Steam friend")) StartSteamHost();
                GUILayout.Label("To join a friend instead, accept their Steam invite, or right-click them in your Steam friends list and choose Join Game.", label);
            }
            else if (steamPlan.Host)
            {
                GUI.enabled = true;
                GUILayout.Label(Campaign.PlayerCount >= 2 && Steam.PartnerName != null
                    ? "Playing with " + Steam.PartnerName + "."
                    : Steam.InLobby ? "Waiting for your friend to join." : "Opening your Steam lobby...", label);
                if (Steam.InLobby && GUILayout.Button("Invite a Steam friend")) Steam.Invite();
                GUI.enabled = !Busy;
                if (GUILayout.Button("Stop hosting")) LeaveSteam();
            }
            else
            {
                GUILayout.Label("Playing in " + (Steam.PartnerName ?? "your friend") + "'s session.", label);
                if (GUILayout.Button("Leave the session")) LeaveSteam();
            }
            GUI.enabled = true;
            if (Steam.Error != null)
                GUILayout.Label(Steam.Error, label);
        }

        // Host change: a conflicting copy is kept BEFORE the active checkpoint is
        // replaced, so a crash between the two steps leaves recoverable bytes.
        internal void TakeOver()
        {
            string id = Campaign.LastCampaignId;
            try
            {
                if (id == null || !File.Exists(Campaign.ReplicaPath(id))) throw new InvalidOperationException("No saved copy of this campaign");
                string replica = Campaign.ReplicaPath(id);
                Snapshot copy = new CampaignStore(replica).Load();
                CampaignStore live = Campaign.Store();
                Snapshot active = File.Exists(live.FilePath) ? live.Load() : null;
                // When both copies belong to this campaign, the most recently played one is
                // continued and the other is archived as a conflicting copy.
                Snapshot state = copy;
                string notice = null;
                if (active != null && active.Campaign != null && active.Campaign.Id != id)
                    // The saved shop is a different campaign; archive it before it is replaced.
                    Campaign.Slots.ArchiveActive();
                else if (active != null && active.Campaign != null)
                {
                    bool conflict;
                    state = CampaignCopies.Choose(copy, File.GetLastWriteTimeUtc(replica),
                                                    active, File.GetLastWriteTimeUtc(live.FilePath), out conflict);
                    if (conflict)
                    {
                        Campaign.Slots.Keep(ReferenceEquals(state, copy) ? active : copy, "conflict");
                        notice = CampaignSession.DivergedNotice;
                    }
                }
                CampaignCopies.Fork(state.Campaign);
                live.Save(state);
                File.Delete(replica);
                if (notice != null) Notify(notice);
                Logger.LogInfo("Taking over hosting of campaign " + id);
                // The Steam branch returns early because OpenSteamLobby already restarts the
                // session.
                if (!RuntimeCheck.Enabled && modeSetting.Value == "Steam")
                {
                    // Leave the dead host's lobby and host our own copy of the shop.
                    Steam.Leave();
                    OpenSteamLobby();
                    Notify("You are now hosting your copy of the shared shop. Invite your friend from the Co-op screen, or they join you when they host again.");
                    return;
                }
                // Outside runtime checks, Host mode and directChosen are saved so the restart
                // opens a listener at once.
                if (RuntimeCheck.Enabled) TestMode = "Host";
                else { modeSetting.Value = "Host"; Config.Save(); directChosen = true; }
                RestartSession();
                Notify("You are now hosting your copy of the shared shop. Your friend joins with the address and key on your Co-op screen.");
            }
            catch (Exception exception)
            {
                status = "Could not take over hosting: " + exception.Message;
                Logger.LogError(exception);
            }
        }

        /// <summary>
        /// Signals the current worker and waits up to 8 s; if it does not stop, it carries on
        /// anyway. That overlap is why workers release the shared fields only by CompareExchange.
        /// StartSession may then park instead of starting a worker.
        /// </summary>
        internal void RestartSession()
        {
            stop.Set();
            if (session != null && !session.Join(8000)) Logger.LogWarning("Previous co-op session thread did not stop in time");
            session = null; enabledSession = false; Campaign.ResetSession(); Work.ResetSession();
            partnerPayload = null; StartSession();
        }

        internal static IPAddress ParseBind(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || text == "*" || text.Equals("any", StringComparison.OrdinalIgnoreCase))
                return IPAddress.Any;
            IPAddress parsed;
            if (IPAddress.TryParse(text, out parsed)) return parsed;
            IPAddress ipv4 = Dns.GetHostAddresses(text).FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (ipv4 == null) throw new ArgumentException("No IPv4 address for " + text);
            return ipv4;
        }

        /// <summary>
        /// Harmony prefix: it blocks the patched photo actions while the partner preview is shown,
        /// and while a workbench profile is active outside a campaign.
        /// </summary>
        private static bool AllowPhotoAction()
        {
            return Instance == null || (!Instance.Preview.Viewing && (!Instance.Work.Profile.Active || Instance.Campaign.Active));
        }

        /// <summary>
        /// Worker thread body. As host it loads and reconciles the checkpoint, may switch to
        /// joining a partner who already hosts, or opens a SessionHost. It then loops connecting a
        /// client, exchanging until stopped, and retrying with backoff.
        /// </summary>
        private void Run(ManualResetEvent stop, string mode, string address, string bindText, int port,
                         string key, string fingerprint, string name)
        {
            // The resume id is random per worker and reused for every reconnect attempt of that
            // worker and for the partner probe.
            string resume = Guid.NewGuid().ToString("N"); CampaignStore store = null; Snapshot restore = null; string lost; SessionHost hosted = null;
            try
            {
                if (mode == "Host")
                {
                    // Reconcile may report lost work as a message, which becomes a notice.
                    store = Campaign.Store(); restore = store.Load();
                    restore = Campaign.Reconcile(store, restore, out lost); if (lost != null) notices.Enqueue(lost);
                    // Checked before opening any listener: if the partner already hosts this
                    // campaign, join them instead.
                    string owner = PartnerHosting(restore, port, key, fingerprint, name, resume);
                    if (owner != null)
                    {
                        // The switch to Join is handed to the main thread through switchedToJoin,
                        // because config is written only from Update.
                        mode = "Join"; address = owner; Campaign.IsHost = false; switchedToJoin = owner;
                        notices.Enqueue("Your partner is hosting this campaign now, so you joined them as the guest.");
                    }
                }
                if (mode == "Host")
                {
                    IPAddress bind = ParseBind(bindText);
                    // The save callback persists every committed state and rethrows on failure
                    // after logging the HRESULT, so the host sees the write fail.
                    host = hosted = new SessionHost(bind, port, key, fingerprint, true, Campaign.Credential, restore,
                        delegate(Snapshot state) {
                            try { store.Save(state); }
                            catch (Exception exception) { Logger.LogError("Shared checkpoint write failed (HRESULT 0x" + exception.HResult.ToString("x8") + "; details in " + store.ErrorLogPath + "): " + exception); throw; }
                        });
                    host.Faults = delegate(Exception exception) { Logger.LogError("Shared command failed and was rolled back: " + exception); };
                    // The host then joins its own listener as a client. It uses loopback when
                    // bound to Any, otherwise the bind address, and the real port replaces a
                    // requested 0.
                    port = host.Port; address = bind.Equals(IPAddress.Any) ? "127.0.0.1" : bind.ToString();
                }
                // delay counts failed attempts since the last success and drives the backoff;
                // wasConnected picks reconnect wording.
                int delay = 0; bool wasConnected = false;
                while (!stop.WaitOne(0))
                {
                    bool connected = false; string error; SessionClient own = null;
                    try
                    {
                        // Reconnecting means the previous connection is dead. Every queued command
                        // may already be applied on the host, so they must never be replayed into
                        // the new connection.
                        Abandon();
                        // Only the host's own client presents Campaign.Credential; guests pass
                        // null.
                        SessionClient client = own = new SessionClient(address, port, key, fingerprint, name, mode == "Host" ? Campaign.Credential : null, resume);
                        // A worker stopped during a slow connect leaves the shared fields to the
                        // worker that replaced it.
                        if (stop.WaitOne(0)) return;
                        this.client = client; connected = true; delay = 0;
                        // projectId names this player's dress garment, and the generation bump
                        // tells Update and Take that a new connection started.
                        projectId = "dress-" + client.Welcome.Player; generation++; Work.Connected = true;
                        notices.Enqueue(wasConnected ? "Reconnected to the shared session." : "Connected. Dress sharing is active.");
                        wasConnected = true;
                        // Exchange returns only when stop is signalled, so returning ends the
                        // worker; its exceptions fall into the catch and lead to a retry.
                        Exchange(client, stop);
                        return;
                    }
                    catch (Exception exception)
                    {
                        // Only the first line of the message is kept, trimmed, so it can match the
                        // Rejections list.
                        error = exception.Message.Split(new[] { '\n' })[0].Trim();
                    }
                    finally
                    {
                        // Runs on every exit from the attempt, including the normal return after
                        // Exchange, so the client field never points at a disposed connection and
                        // the workbench never reports Connected while offline. Only this attempt's
                        // own connection is released: after a restart that did not wait for this
                        // worker, the field may hold the next worker's.
                        if (Interlocked.CompareExchange(ref client, null, own) == own) { projectId = null; Work.Connected = false; }
                        if (own != null) own.Dispose();
                    }
                    // A stopped worker's failure does not reach the status either; the next worker owns it.
                    if (stop.WaitOne(0)) return;
                    if (!connected && Array.IndexOf(Rejections, error) >= 0)
                    { notices.Enqueue("Cannot join the shared session: " + error + ". Check the mod version, key and player name in the co-op settings."); return; }
                    // The wait is 500 ms shifted left by the attempt count, capped at 10 s: 500,
                    // 1000, 2000, 4000, 8000, then 10000 ms from the sixth attempt on.
                    int wait = Math.Min(10000, 500 << Math.Min(delay++, 5));
                    notices.Enqueue((wasConnected ? "Disconnected (" : "Waiting for the host (") + error + "); retrying in " + (wait / 1000f).ToString("0.#") + " s");
                    // Waits in 250 ms steps so a stop is noticed quickly, dropping commands queued
                    // while offline on every step.
                    for (int waited = 0; waited < wait && !stop.WaitOne(250); waited += 250) Abandon();
                }
            }
            catch (Exception exception) { notices.Enqueue("Shared session stopped: " + exception.Message); }
            // As above, the host field and Connected are left to the next worker once it holds them.
            finally { if (Interlocked.CompareExchange(ref host, null, hosted) == hosted && client == null) Work.Connected = false; if (hosted != null) hosted.Dispose(); }
        }

        // Only worth the quick connect when the two checkpoints agree on which campaign they
        // serve. Any failure here is simply "nobody is hosting" - we are about to
        // open our own listener on the same credentials.
        private string PartnerHosting(Snapshot restore, int port, string key, string fingerprint,
                                      string name, string resume)
        {
            string campaign, partner;
            if (restore == null || restore.Campaign == null
                || !Campaign.ReadPartner(out campaign, out partner)
                || campaign != restore.Campaign.Id
                || partner.StartsWith("steam:", StringComparison.Ordinal)) return null;
            try
            {
                using (SessionClient probe = new SessionClient(partner, port, key, fingerprint, name, null, resume))
                    return probe.Welcome.State.Campaign != null
                        && probe.Welcome.State.Campaign.Id == campaign
                        && probe.Welcome.State.Host != null
                        ? partner : null;
            }
            catch (Exception) { return null; }
        }
        /// <summary>
        /// Drops pending campaign and workbench commands so they are never replayed into a new
        /// connection.
        /// </summary>
        private void Abandon()
        {
            Campaign.Abandon();
            Work.Abandon();
        }

        /// <summary>
        /// Loops until stop is signalled: WaitAny returns 0 for stop, 1 for wake and WaitTimeout
        /// when presence is due. Each pass takes up to 16 campaign and 16 work requests and sends
        /// them in one batch, then stores the last reply for Update.
        /// </summary>
        private void Exchange(SessionClient session, ManualResetEvent stop)
        {
            string delivered = null;
            WaitHandle[] wakes = { stop, wake };
            Stopwatch clock = Stopwatch.StartNew(); long nextPresence = 0;
            while (WaitHandle.WaitAny(wakes, (int)Math.Max(0, nextPresence - clock.ElapsedMilliseconds)) != 0)
            {
                // Presence goes out every 100 ms (10 ms during runtime checks of a running
                // campaign); a wakeup for a queued command sends it right away.
                bool due = clock.ElapsedMilliseconds >= nextPresence;
                if (due)
                    nextPresence = clock.ElapsedMilliseconds
                        + (RuntimeCheck.Enabled && (CampaignRuntime.FullStory || NativeCrafting.Enabled) && Campaign.Available ? 10 : 100);
                List<CampaignSession.Request> campaignRequests = Campaign.Take(generation, 16);
                List<Workbench.Request> workRequests = Work.Take(generation, 16);
                List<Message> batch = new List<Message>();
                if (due) batch.Add(new Message { Kind = "presence", Cursor = Cursors.Outgoing });
                batch.AddRange(campaignRequests.Select(r => r.Message));
                batch.AddRange(workRequests.Select(r => r.Message));
                // A wake with nothing queued and no presence due sends nothing.
                if (batch.Count == 0) continue;
                // On a send failure, both request lists go back through Failed before rethrowing;
                // the throw ends Exchange and Run reconnects.
                Reply[] replies; try { replies = session.SendBatch(batch); } catch { Campaign.Failed(campaignRequests); Work.Failed(workRequests); throw; }
                // Replies line up with the batch: presence first, then campaign, then work. For
                // example, with presence due, 2 campaign and 3 work requests, replies[0] is
                // presence, 1-2 are campaign and 3-5 are work.
                int offset = due ? 1 : 0;
                Campaign.Sent(campaignRequests, replies, offset);
                Work.Sent(workRequests, replies, offset + campaignRequests.Count);
                // A rejected presence is treated as a broken session and forces a reconnect.
                if (due && !replies[0].Ok) throw new InvalidOperationException(replies[0].Error);
                // The last reply carries the newest shared state, so it is the one Update will
                // see.
                Reply reply = replies[replies.Length - 1];
                // Runtime checks publish the local dress directly while no campaign is loaded.
                string toSend = outgoing;
                // Creates the garment at revision 0 when none with projectId exists, otherwise
                // updates it at the current revision. delivered keeps the same payload from being
                // sent twice.
                if (due && RuntimeCheck.Enabled && reply.State.Campaign == null
                        && toSend != null && toSend != delivered && !Work.InSharedWork)
                {
                    Garment current = reply.State.Garments.Find(g => g.Id == projectId);
                    reply = session.Send(new Message { Kind = current == null ? "create" : "update", Garment = projectId, Revision = current == null ? 0 : current.Revision, Payload = toSend });
                    if (!reply.Ok) throw new InvalidOperationException("Dress publication rejected: " + reply.Error);
                    delivered = toSend;
                }
                // Overwrites any reply Update has not consumed yet; only the newest state matters.
                Interlocked.Exchange(ref incoming, reply);
            }
        }

        /// <summary>
        /// Disposing the live client makes the worker's next send fail, so it goes through its
        /// normal reconnect path.
        /// </summary>
        internal void DropConnectionForTest()
        {
            // Simulates a dropped connection by closing the current client.
            SessionClient dead = client;
            if (dead != null) dead.Dispose();
        }

        /// <summary>
        /// Main-thread tick. It drains notices and ticks the UI and Steam, then, while a session
        /// runs, persists a join redirect and detects reconnects. It then consumes the newest
        /// reply, ticks the components, captures the local dress and refreshes the partner preview.
        /// </summary>
        private void Update()
        {
            UiProbe.Tick();
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard != null && keyboard.f8Key.wasPressedThisFrame)
            {
                legacyPanel = !legacyPanel;
            }
            string message;
            // Each notice becomes the status, a log line and a toast, so the newest notice wins
            // the status.
            while (notices.TryDequeue(out message)) { status = message; Logger.LogInfo(message); CoopUi.Toast(message); }
            CoopUi.Tick();
            CoopScreen.Tick(this);
            CoopPopups.Tick(this);
            if (Steam != null)
            {
                Steam.Tick();
                // The lobby advertises the campaign it carries, so a partner who opened their own
                // copy can recognize a host that is already running this shop.
                if (Steam.Hosting && Campaign.Current != null) Steam.SetCampaign(Campaign.Current.Id);
            }
            // Everything below needs a running worker.
            if (!enabledSession) return;
            string redirect = switchedToJoin;
            if (redirect != null)
            {
                // The session worker switched to joining the partner; remember that in the settings.
                switchedToJoin = null;
                if (RuntimeCheck.Enabled) TestMode = "Join";
                else { modeSetting.Value = "Join"; addressSetting.Value = redirect; Config.Save(); }
            }
            int currentGeneration = generation;
            // The first connection only records its generation; each later generation change
            // counts as a reconnect. Nothing happens until the workbench reports Connected.
            if (Work.Connected && currentGeneration != observedGeneration)
            {
                // A new connection after an earlier one counts as a reconnect.
                if (observedGeneration != 0) { Work.Reconnected(); Campaign.Reconnected(); }
                observedGeneration = currentGeneration;
            }
            Preview.Tick();
            // Taking the reply and leaving null means each state is processed once.
            Reply reply = Interlocked.Exchange(ref incoming, null);
            if (reply != null)
            {
                Work.Observe(reply);
                Campaign.Observe(reply);
                Cursors.Observe(reply);
                // The partner is the first player whose id differs from this connection's player.
                // Their dress uses the same "dress-" + id naming as projectId.
                Player partner = reply.State.Players.Find(p => p.Id != reply.Player);
                Garment dress = partner == null ? null : reply.State.Garments.Find(g => g.Id == "dress-" + partner.Id);
                partnerPayload = dress == null ? null : dress.Payload;
                // A shared work in progress supersedes the partner's last saved dress for display.
                if (Work.Current != null) partnerPayload = Work.Current.Payload;
            }
            Campaign.Tick();
            Work.Tick();
            Design.Tick();
            Cursors.Tick();
            // Capture is skipped during shared work and before the GameManager exists.
            if (!Work.InSharedWork && Time.realtimeSinceStartup >= captureAt && Framework.SingletonBehaviour<GameManager>.HasInstance)
            {
                // Capture the local dress at most twice a second.
                captureAt = Time.realtimeSinceStartup + 0.5f;
                Dress current = Framework.SingletonBehaviour<GameManager>.Instance.activeDress;
                // Only a dress with no accessory list, or with every accessory placed, is
                // captured.
                if (current != null && current.state != null && (current.state.accessoryStates == null
                    || current.state.accessoryStates.All(a => a.placed)))
                {
                    try { outgoing = DressCodec.Capture(current.state); lastCaptureError = null; }
                    // The dress can be mid-change; keep the last good capture until it is stable.
                    catch (Exception exception)
                    {
                        if (lastCaptureError != exception.Message)
                            Logger.LogWarning("Waiting for stable local dress: " + exception.Message);
                        lastCaptureError = exception.Message;
                    }
                }
            }
            // The preview is applied only when it is shown, idle, and the payload differs from
            // both the applied one and the last failed one.
            if (Preview.Viewing && !Preview.Loading && partnerPayload != null && partnerPayload != Preview.Applied && partnerPayload != lastFailedPayload)
                StartCoroutine(Preview.Apply(partnerPayload));
        }
        /// <summary>
        /// Clearing lastFailedPayload lets a payload that failed before be tried again on entering
        /// the preview.
        /// </summary>
        internal void ViewPartner()
        {
            try { Preview.Enter(); lastFailedPayload = null; }
            catch (Exception exception) { status = exception.Message; Logger.LogWarning(exception.Message); }
        }

        /// <summary>
        /// Cursors are drawn whenever a session runs; the legacy panel only after F8. The panel is
        /// laid out in unscaled units under a scale matrix. Its screen rect is computed on Repaint,
        /// e.g. at scale 1.2 a last rect of (0, 0, 380, 200) becomes (14.4, 14.4, 456, 240).
        /// </summary>
        private void OnGUI()
        {
            if (enabledSession) Cursors.Draw();
            if (RuntimeCheck.Enabled) return;
            if (!legacyPanel) { panelRect = default(Rect); return; }
            if (enabledSession) CampaignActions.DrawWindow(Campaign);
            float scale = PanelScale;
            // Height available in unscaled units, leaving 24 units of margin.
            float available = Screen.height / scale - 24f;
            Matrix4x4 saved = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
            GUILayout.BeginArea(new Rect(12f, 12f, 380f, available));
            GUILayout.BeginVertical(GUI.skin.box, GUILayout.ExpandHeight(false));
            if (GUILayout.Button((collapsed ? "Dressmaker Co-op [+]" : "Dressmaker Co-op [-]")
                + (modeSetting.Value == "Disabled" && !enabledSession ? " (off)" : ""))) collapsed = !collapsed;
            if (!collapsed) DrawPanel(available - 70f);
            GUILayout.EndVertical();
            if (Event.current.type == EventType.Repaint)
            {
                Rect last = GUILayoutUtility.GetLastRect();
                panelRect = new Rect((12f + last.x) * scale, (12f + last.y) * scale,
                                     last.width * scale, last.height * scale);
            }
            GUILayout.EndArea();
            GUI.matrix = saved;
        }

        /// <summary>
        /// The status line is hidden while Steam mode is parked, because DrawSteam shows its own
        /// guidance. The scroll view grows to the measured content plus 12, capped at maxHeight.
        /// Settings can be applied only while no profile, campaign or preview is active.
        /// </summary>
        private void DrawPanel(float maxHeight)
        {
            if (modeSetting.Value != "Steam" || steamPlan != null)
                GUILayout.Label(status, new GUIStyle(GUI.skin.label) { wordWrap = true });
            campaignScroll = GUILayout.BeginScrollView(campaignScroll, GUILayout.Height(Math.Min(panelContent + 12f, maxHeight)));
            GUILayout.BeginVertical();
            if (modeSetting.Value == "Steam") DrawSteam();
            if (enabledSession) { Campaign.Draw(); if (Campaign.Active) Work.Draw();
                GUI.enabled = !Preview.Loading;
                if (Preview.Viewing && GUILayout.Button("Back to my work")) Preview.Exit(true); }
            GUI.enabled = true;
            if (GUILayout.Button(settings.Open ? "Hide co-op settings" : enabledSession ? "Co-op settings" : "Set up co-op"))
            {
                settings.Open = !settings.Open;
                if (settings.Open) settings.Load(modeSetting.Value, addressSetting.Value, bindSetting.Value, portSetting.Value, keySetting.Value, nameSetting.Value);
            }
            if (settings.Open)
            {
                if (settings.Draw(!Work.Profile.Active && !Campaign.Active && !Preview.Viewing)) ApplySettings();
            }
            if (settings.Open && GUILayout.Button("Open log folder"))
            {
                try { Process.Start("explorer.exe", "/select,\"" + Path.Combine(Paths.BepInExRootPath, "LogOutput.log") + "\""); }
                catch (Exception exception) { status = "Could not open the log folder: " + exception.Message; }
            }
            GUILayout.EndVertical();
            // Measured on Repaint only, since layout events report no real rects; the next frame
            // sizes the scroll view from it.
            if (Event.current.type == EventType.Repaint) panelContent = GUILayoutUtility.GetLastRect().height;
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Copies the edited values into the config entries and saves them. directChosen is set so
        /// a Host or Join mode connects on the restart instead of parking.
        /// </summary>
        private void ApplySettings()
        {
            modeSetting.Value = settings.Mode; addressSetting.Value = (settings.Address ?? "").Trim();
            bindSetting.Value = (settings.Bind ?? "").Trim(); portSetting.Value = settings.Port;
            keySetting.Value = settings.Key ?? ""; nameSetting.Value = (settings.Name ?? "").Trim();
            Config.Save(); settings.Open = false;
            directChosen = true;
            Logger.LogInfo("Co-op settings saved; mode=" + settings.Mode);
            RestartSession();
        }
        /// <summary>
        /// Signals the worker without waiting for it, then disposes the client and host directly
        /// and removes the Harmony patches.
        /// </summary>
        private void OnDestroy()
        {
            stop.Set();
            if (Steam != null) try { Steam.Leave(); } catch (Exception) { }
            if (Cursors != null) Cursors.Dispose();
            if (Work != null) Work.Shutdown();
            if (client != null) client.Dispose();
            if (host != null) host.Dispose();
            if (patches != null) patches.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        // Forwards focus changes to the shared cursors outside runtime checks.
        private void OnApplicationFocus(bool focused)
        {
            if (Cursors != null && !RuntimeCheck.Enabled) Cursors.FocusChanged(focused);
        }
    }
}
