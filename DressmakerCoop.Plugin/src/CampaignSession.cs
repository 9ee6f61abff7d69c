/*
 * Keeps this PC's view of one shared co-op campaign and drives the running game from it. Outgoing
 * messages are queued by Send, pulled in batches by a worker through Take, and answered through
 * Sent or Failed; every reply, including a made-up "disconnected" one, lands in the results queue,
 * and its callback runs only inside Tick. Each Tick reports request outcomes, writes the guest's
 * replica copy, and then, once the player is inside the shared shop, reloads the campaign when its
 * epoch changes, or merges progress and finances when their revisions change. On the host, Tick
 * also claims the next queued intent and runs it through Process, which commits or rejects it. The
 * flags joining, transition, Processing and Fatal, and the epoch and revision fields, are shared
 * by all these paths; Join must run LoadProfile before Tick starts comparing revisions.
 */
using BepInEx;
using HarmonyLib;
using Framework;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DressmakerCoop.Plugin
{
    internal sealed class CampaignSession
    {
        private readonly CoopPlugin plugin;
        private Snapshot snapshot;
        /// <summary>
        /// joining is set by Join and means the player is entering or inside the shared shop;
        /// transition is true while a profile load runs; claimPending stops Tick from sending a
        /// second claim before the first one is answered.
        /// </summary>
        private bool joining, transition, claimPending;

        /// <summary>
        /// Set by Observe to whether the latest snapshot holds a campaign.
        /// </summary>
        public volatile bool Available;
        /// <summary>
        /// Processing is true on the host from a successful claim until the commit for that intent
        /// is answered or abandoned; Fatal blocks all further shared work until ResetSession or a
        /// reload clears it.
        /// </summary>
        public bool IsHost, Processing, Dispatching, Fatal;
        public string Error;
        /// <summary>
        /// The value PartnerInShop had on the previous Tick, so the notice fires only when the
        /// partner goes from outside the shop to inside it.
        /// </summary>
        private bool partnerWasInShop;

        internal readonly CampaignSlots Slots;
        /// <summary>
        /// Set by KeepReplica on every Tick that has a campaign; CanTakeOver needs it to find the
        /// replica file.
        /// </summary>
        internal string LastCampaignId;
        /// <summary>
        /// "id/revision" of the last replica written, so an unchanged snapshot is not saved again.
        /// </summary>
        private string replicaMark;
        /// <summary>
        /// Realtime before which KeepReplica does not try another replica write; each attempt moves
        /// it 5 seconds ahead.
        /// </summary>
        private float replicaAt;
        /// <summary>
        /// "id|partner" last written to the partner file; the file is rewritten only when this
        /// changes.
        /// </summary>
        private string partnerMark;
        /// <summary>
        /// Shown by Reconcile when both copies changed independently.
        /// </summary>
        internal const string DivergedNotice = "This campaign was played separately on both PCs after a host change. Continuing the version played most recently; the other version is kept under Saved campaigns as a conflicting copy.";

        // The shared ending may play once per campaign; both games track it.
        private string endingPlayed;
        /// <summary>
        /// Becomes false as soon as the snapshot switches to a different campaign id, even without
        /// HideEnding.
        /// </summary>
        internal bool SharedEndingStarted => Current != null && endingPlayed == Current.Id;
        /// <summary>
        /// Records the ending only while inside the shared shop with a campaign loaded.
        /// </summary>
        internal void MarkEndingStarted() { if (Active && Current != null) endingPlayed = Current.Id; }

        /// <summary>
        /// Reads the game's private endingScene field by reflection; null while no GameManager
        /// exists.
        /// </summary>
        internal static EndingScene Ending =>
            Framework.SingletonBehaviour<GameManager>.HasInstance
                ? (EndingScene)AccessTools.Field(typeof(GameManager), "endingScene").GetValue(Framework.SingletonBehaviour<GameManager>.Instance)
                : null;

        // Stops the ending sequence and hides the ending scene if the shared
        // ending has started.
        internal void HideEnding()
        {
            // An ending that was not started through the shared campaign is left alone.
            if (!SharedEndingStarted) return;
            var ending = Ending;
            if (ending != null)
            {
                var sequence = AccessTools.Field(typeof(EndingScene), "_endingSequence").GetValue(ending);
                // Stop is looked up on the runtime type of the sequence object, whatever that type
                // is.
                AccessTools.Method(sequence.GetType(), "Stop").Invoke(sequence, null);
                AccessTools.Method(typeof(EndingScene), "ClearDisplayDress").Invoke(ending, null);
                ending.gameObject.SetActive(false);
                // Clears the scene's playing flag as well as hiding it, so the scene is not left
                // marked as still playing.
                AccessTools.Field(typeof(EndingScene), "_isPlayingSequence").SetValue(ending, false);
            }
            // Clearing the mark makes SharedEndingStarted false; Tick's ending check compares
            // against this same field.
            endingPlayed = null;
        }

        public CampaignState Current => snapshot?.Campaign;
        /// <summary>
        /// Both conditions are needed: joining alone is true during the load before the shared
        /// profile becomes active.
        /// </summary>
        public bool Active => joining && plugin.Work.Profile.Active;
        public bool Joining => joining;
        internal bool Reloading => transition || Fatal;
        /// <summary>
        /// Example: another intent is Busy and this PC is a guest, so the game is frozen; the host
        /// that is Processing that intent is not. With nothing Busy, a snapshot epoch of 4 against
        /// a loaded epoch of 3 freezes the game until LoadProfile records 4.
        /// </summary>
        public bool Frozen =>
            transition || Fatal ||
            (Active && Current != null &&
             (Current.Busy != null && (!IsHost || !Processing) ||
              (Current.Busy == null && epoch != Current.Epoch)));

        // Buys and requests are safe to replay after a connection gap: the host's
        // request journal drops a duplicate id and returns the recorded outcome.
        private static bool Replayable(Message m) =>
            m.Kind == "campaign_buy" || m.Kind == "campaign_request";

        /// <summary>
        /// Used for requests that never reach the host; Describe turns its code into "Connection
        /// lost; that action was not applied".
        /// </summary>
        internal static Reply Disconnected() => new Reply { Ok = false, Error = "disconnected" };

        /// <summary>
        /// The same message serves the partner's Approve or Decline and the owner's Cancel or Do it
        /// anyway, in Draw; the reply goes through ResultError.
        /// </summary>
        internal void Respond(string id, bool approve)
        {
            var message = new Message { Kind = "campaign_approve", RequestId = id,
                Action = approve ? "approve" : "decline" };
            Send(message, reply => ResultError(reply), -1);
        }

        /// <summary>
        /// An unknown action falls through as its raw string.
        /// </summary>
        internal static string Describe(CampaignIntent intent) => intent.Action switch
        {
            "finish" => "finish the dress",
            "submit" => "submit the commission",
            "sell" => "sell the dress",
            "gift" => "give the dress as a gift",
            _ => intent.Action
        };
        internal int PlayerCount => snapshot?.Players.Count ?? 0;
        internal bool Present(string player) => snapshot != null && snapshot.Players.Any(p => p.Id == player);
        /// <summary>
        /// The host must be listed among the snapshot's players, not just named as host.
        /// </summary>
        internal bool HostConnected =>
            snapshot != null && snapshot.Host != null && snapshot.Players.Any(p => p.Id == snapshot.Host);

        internal bool PartnerInShop
        {
            get
            {
                var partner = plugin.Cursors.PartnerSample;
                return partner != null && partner.InShop;
            }
        }

        /// <summary>
        /// requests is filled by Send and drained by Take or Abandon; results is filled by Take,
        /// Sent, Failed and Abandon and drained only in Tick.
        /// </summary>
        readonly ConcurrentQueue<Request> requests = new ConcurrentQueue<Request>();
        readonly ConcurrentQueue<Result> results = new ConcurrentQueue<Result>();
        /// <summary>
        /// Generation is the connection generation the request belongs to; Take fails requests from
        /// an older generation unless they are replayable.
        /// </summary>
        internal sealed class Request
        {
            public Message Message;
            public Action<Reply> Done;
            public int Generation;
        }
        private sealed class Result { public Request Request; public Reply Reply; }

        /// <summary>
        /// Stock changes sent but not yet answered, keyed by request id; Tick sums them per key and
        /// hands the totals to ApplyFinance so pending stock shows at once.
        /// </summary>
        readonly Dictionary<string, StockEntry> optimistic = new Dictionary<string, StockEntry>();
        /// <summary>
        /// -1 forces the next Tick to merge progress or reapply finances, since a real revision
        /// never equals it.
        /// </summary>
        long progressRevision = -1, financeRevision = -1;
        /// <summary>
        /// Epoch of the campaign loaded into the game; -1 forces Tick to reload the profile.
        /// </summary>
        int epoch = -1;
        /// <summary>
        /// Replayable requests from a failed batch; Take serves these before new requests, so they
        /// go out again ahead of anything queued later.
        /// </summary>
        readonly List<Request> carried = new List<Request>();
        /// <summary>
        /// Ids of Action requests whose outcome ReportOutcomes still has to show; emptied whenever
        /// the campaign id changes.
        /// </summary>
        readonly HashSet<string> awaiting = new HashSet<string>();

        // When the shared host stopped being reachable; drives the fallback.
        float disconnectedSince = -1;

        public CampaignSession(CoopPlugin plugin)
        {
            this.plugin = plugin;
            Slots = new CampaignSlots(plugin, this);
        }

        public CampaignStore Store()
        {
            // Under a test run the save lives below the DRESSMAKER_COOP_TEST_ROOT folder;
            // otherwise it lives in the BepInEx config folder.
            string path = RuntimeCheck.Enabled
                ? Path.Combine(Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_ROOT"), "campaign.save")
                : Path.Combine(Paths.ConfigPath, "DressmakerCoop", "campaign.save");
            return new CampaignStore(path);
        }

        string credential;
        /// <summary>
        /// Generated on first read and then reused for the life of this session object; the "N"
        /// format gives 32 hex digits without dashes.
        /// </summary>
        public string Credential => credential ?? (credential = Guid.NewGuid().ToString("N"));

        private string ReplicaFolder => RuntimeCheck.Enabled
            ? Path.Combine(Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_ROOT"), RuntimeCheck.Role + "-replicas")
            : Path.Combine(Paths.ConfigPath, "DressmakerCoop", "replicas");

        /// <summary>
        /// One replica file per campaign id.
        /// </summary>
        internal string ReplicaPath(string id) => Path.Combine(ReplicaFolder, id + ".save");

        // A guest can host its own copy of the campaign it last played when the
        // host is gone for good. Not during a transient gap: there the same
        // campaign reconnects with the host's newer copy.
        internal bool CanTakeOver =>
            !IsHost && !Active && !plugin.Work.Connected && LastCampaignId != null &&
            disconnectedSince >= 0 &&
            Time.realtimeSinceStartup - disconnectedSince > (RuntimeCheck.Enabled ? 2 : 10) &&
            File.Exists(ReplicaPath(LastCampaignId));

        // Keeps the current copy on whichever PC wrote last and reports a notice.
        internal Snapshot Reconcile(CampaignStore store, Snapshot active, out string notice)
        {
            notice = null;
            // Nothing to compare without an active campaign or a replica file for it.
            if (active == null || active.Campaign == null) return active;
            string path = ReplicaPath(active.Campaign.Id);
            if (!File.Exists(path)) return active;
            Snapshot replica;
            // An unreadable replica is ignored and its file is left in place.
            try { replica = new CampaignStore(path).Load(); }
            catch (Exception) { return active; }
            // A replica holding a different campaign is not used.
            if (replica == null || replica.Campaign == null || replica.Campaign.Id != active.Campaign.Id)
                return active;
            bool diverged;
            // Choose gets both snapshots with their file write times and reports whether both
            // sides changed independently.
            Snapshot chosen = CampaignCopies.Choose(active, File.GetLastWriteTimeUtc(store.FilePath),
                replica, File.GetLastWriteTimeUtc(path), out diverged);
            if (diverged)
            {
                // Whichever copy lost is saved under Saved campaigns marked as a conflict, so
                // neither version is lost.
                Slots.Keep(ReferenceEquals(chosen, active) ? replica : active, "conflict");
                notice = DivergedNotice;
            }
            else if (ReferenceEquals(chosen, replica))
                notice = "Hosting the newer copy of the campaign saved while you were the guest.";
            // The store is rewritten only when the replica won; if active won it already holds
            // that copy.
            if (!ReferenceEquals(chosen, active)) store.Save(chosen);
            // Deleting the replica means the next Reconcile for this campaign returns at the
            // File.Exists check.
            File.Delete(path);
            return chosen;
        }

        private string PartnerPath => RuntimeCheck.Enabled
            ? Path.Combine(Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_ROOT"), RuntimeCheck.Role + "-partner.txt")
            : Path.Combine(Paths.ConfigPath, "DressmakerCoop", "partner.txt");

        /// <summary>
        /// The file holds one line "campaign|partner"; after trimming, anything other than exactly
        /// two parts, a missing file or an IO error returns false.
        /// </summary>
        internal bool ReadPartner(out string campaign, out string address)
        {
            campaign = address = null;
            try
            {
                if (!File.Exists(PartnerPath)) return false;
                var parts = File.ReadAllText(PartnerPath).Trim().Split('|');
                if (parts.Length != 2) return false;
                campaign = parts[0]; address = parts[1];
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Runs on every Tick: records the last campaign, the host's partner file, the disconnect
        /// timer and the guest's throttled replica.
        /// </summary>
        private void KeepReplica()
        {
            if (Current != null) LastCampaignId = Current.Id;
            var server = plugin.Server;
            // The Steam partner id when hosting over Steam, otherwise the server's last guest
            // address; null when neither exists.
            string partner = plugin.Steam != null && plugin.Steam.Hosting && plugin.Steam.PartnerId != null
                ? plugin.Steam.PartnerId : server?.LastGuestAddress;

            // A host remembers which address plays the partner's character in
            // each campaign.
            if (IsHost && partner != null && Current != null && partnerMark != Current.Id + "|" + partner)
            {
                partnerMark = Current.Id + "|" + partner;
                // A failed write is ignored; partnerMark is already updated, so it is not retried
                // until the campaign or partner changes.
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(PartnerPath));
                    File.WriteAllText(PartnerPath, partnerMark);
                }
                catch (Exception) { }
            }
            // The timer restarts only on the first Tick without a connection, so it measures how
            // long the gap has lasted.
            if (plugin.Work.Connected) disconnectedSince = -1;
            else if (disconnectedSince < 0) disconnectedSince = Time.realtimeSinceStartup;
            // Only a connected guest with a campaign writes a replica, at most once every 5
            // seconds.
            if (IsHost || !plugin.Work.Connected || Current == null || Time.realtimeSinceStartup < replicaAt)
                return;
            replicaAt = Time.realtimeSinceStartup + 5;
            string mark = Current.Id + "/" + snapshot.Revision;
            if (mark == replicaMark) return;
            replicaMark = mark;
            // A new Snapshot is built on the main thread holding the current Campaign and Garments
            // references, so the later swap of snapshot in Observe does not change what gets
            // saved.
            var copy = new Snapshot { Campaign = snapshot.Campaign, Garments = snapshot.Garments,
                Revision = snapshot.Revision };
            string path = ReplicaPath(Current.Id);
            // The save runs on a thread pool thread; a failure is reported through WorkNotice
            // instead of being thrown.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { new CampaignStore(path).Save(copy); }
                catch (Exception e) { plugin.WorkNotice("Could not save your copy of the campaign: " + e.Message); }
            });
        }

        public void Observe(Reply reply)
        {
            string before = Current == null ? null : Current.Id;
            snapshot = reply.State;
            Available = Current != null;
            // Awaited ids belong to the old campaign, including a switch to or from no campaign,
            // so they are dropped.
            if ((Current == null ? null : Current.Id) != before) awaiting.Clear();
        }

        internal void Send(Message message, Action<Reply> done = null, int generation = -1)
        {
            // Every message except present, claim and commit gets a request id
            // when it has none.
            if (message.RequestId == null && message.Kind != "campaign_present"
                && message.Kind != "campaign_claim" && message.Kind != "campaign_commit")
                message.RequestId = Guid.NewGuid().ToString("N");
            requests.Enqueue(new Request
            {
                Message = message,
                Done = done,
                // Captured at the call site unless the caller passes one.
                Generation = generation < 0 ? plugin.Generation : generation
            });
            // Wakes the worker so the new request is picked up without waiting.
            plugin.WakeSession();
        }

        /// <summary>
        /// Returns at most max requests. Example: a generation-3 worker takes a request stamped 2;
        /// a campaign_buy joins the batch, while a campaign_approve is answered at once with a
        /// disconnect.
        /// </summary>
        internal List<Request> Take(int generation, int max)
        {
            var batch = new List<Request>();
            while (batch.Count < max)
            {
                Request request;
                if (carried.Count > 0) { request = carried[0]; carried.RemoveAt(0); }
                else if (!requests.TryDequeue(out request)) break;
                if (request.Generation != generation && !Replayable(request.Message))
                {
                    // Stale generations see a disconnect in their own game, except
                    // replayable requests, which the new worker must still carry.
                    results.Enqueue(new Result { Request = request, Reply = Disconnected() });
                    continue;
                }
                batch.Add(request);
            }
            return batch;
        }

        /// <summary>
        /// replies[offset + i] is the reply for batch[i].
        /// </summary>
        internal void Sent(List<Request> batch, Reply[] replies, int offset)
        {
            for (int i = 0; i < batch.Count; i++)
                results.Enqueue(new Result { Request = batch[i], Reply = replies[offset + i] });
        }

        /// <summary>
        /// Replayable requests wait in carried for the next Take; the rest fail immediately.
        /// </summary>
        internal void Failed(List<Request> batch)
        {
            foreach (var request in batch)
            {
                if (Replayable(request.Message)) carried.Add(request);
                else results.Enqueue(new Result { Request = request, Reply = Disconnected() });
            }
        }

        // Fail queued non-replayable requests so callers observe a disconnect
        // instead of waiting on a request that will never be sent.
        internal void Abandon()
        {
            var replay = new List<Request>();
            while (requests.TryDequeue(out var request))
            {
                if (Replayable(request.Message)) replay.Add(request);
                else results.Enqueue(new Result { Request = request, Reply = Disconnected() });
            }
            // Replayables go back to the tail of the queue in their original order.
            foreach (var request in replay) requests.Enqueue(request); // keep replayables queued
        }

        internal void Reconnected()
        {
            // The new connection needs a fresh progress comparison.
            progressRevision = -1;
            // Finances are reapplied as well as progress.
            financeRevision = -1;
        }

        /// <summary>
        /// Clears the snapshot and entry state; epoch, revisions and both queues are left as they
        /// are.
        /// </summary>
        internal void ResetSession()
        {
            snapshot = null;
            Available = false;
            joining = false;
            Error = null;
            Fatal = false;
            awaiting.Clear();
        }

        // Once the shared profile or the game is gone, the entry state is
        // cleared, or the entry button would stay disabled forever.
        internal void Detached()
        {
            if (!plugin.Work.Profile.Active || !Framework.SingletonBehaviour<GameManager>.HasInstance)
            {
                joining = false;
                transition = false;
                Error = null;
            }
        }

        /// <summary>
        /// True from Join until the load ends and while inside the shared shop.
        /// </summary>
        internal bool Entering => joining || transition;

        /// <summary>
        /// Each guard's message is shown through Error and nothing is sent.
        /// </summary>
        public void Start()
        {
            try
            {
                if (!IsHost) throw new InvalidOperationException("Only the host can start a shared campaign");
                if (!plugin.Work.Connected)
                    throw new InvalidOperationException("Not connected yet; wait for the session to connect");
                if (!Framework.SingletonBehaviour<GameManager>.HasInstance)
                    throw new InvalidOperationException("Click Play and load your shop first, then start the shared campaign");
                if (plugin.Work.Profile.Active)
                    throw new InvalidOperationException("Return to your personal shop before starting a new shared campaign");

                // A brand-new progress is captured under a fresh campaign id; the host's answer
                // reaches Error through ResultError.
                var progress = CampaignCodec.Fresh();
                var state = CampaignCodec.Capture(Guid.NewGuid().ToString("N"), progress);
                Send(new Message { Kind = "campaign_start", Campaign = state }, reply => ResultError(reply));
            }
            catch (Exception error) { Error = error.Message; }
        }

        public void Join()
        {
            if (Current == null)
            {
                Error = "The host has not started a shared campaign yet";
                return;
            }
            if (!Framework.SingletonBehaviour<GameManager>.HasInstance)
            {
                Error = "Click Play and load your shop first, then enter the shared shop";
                return;
            }
            // Both flags are checked because joining stays set while the profile switch may still
            // be running.
            if (joining || plugin.Work.Profile.Active)
            {
                Error = "Already entering the shared shop; if nothing changes, restart the game";
                UnityEngine.Debug.Log("[DressmakerCoop] Enter shared shop ignored: joining=" + joining +
                    " profileActive=" + plugin.Work.Profile.Active + " busy=" + plugin.Work.Profile.Busy);
                return;
            }
            Error = null;
            // Leaves any preview before the profile changes.
            if (plugin.Preview.Viewing) plugin.Preview.Exit(false);
            // joining and transition are set before the load starts, so Frozen, Draw and Tick
            // treat the game as reloading from the first frame.
            joining = true;
            transition = true;
            plugin.Work.InSharedWork = true;
            plugin.RunWork(LoadProfile(initial: true));
        }

        /// <summary>
        /// Steps the inner iterator by hand because C# does not allow yield return inside a try
        /// block with a catch; this is how exceptions from the load are caught.
        /// </summary>
        private IEnumerator LoadProfile(bool initial)
        {
            IEnumerator inner = LoadProfileUnsafe(initial);
            System.Exception failure = null;
            // Errors thrown while loading would otherwise leave the shop corrupted.
            bool more = false;
            object current = null;
            while (true)
            {
                try { more = inner.MoveNext(); if (more) current = inner.Current; }
                catch (System.Exception error) { failure = error; }
                if (!more || failure != null) break;
                yield return current;
            }
            // On failure the session becomes Fatal, the entry flags are cleared so the button can
            // be used again, and the personal profile is restored.
            if (failure != null)
            {
                Error = failure.ToString();
                Fatal = true;
                joining = false;
                transition = false;
                plugin.Work.Profile.EmergencyRestore();
            }
        }

        private IEnumerator LoadProfileUnsafe(bool initial)
        {
            // Order matters: the desk is reset, the proposed quest is set by reflection (null when
            // the campaign has none), finances are applied without pending stock, and the working
            // dress is restored into the quest state before the profile is entered.
            CampaignActions.ResetDesk();
            var progress = CampaignCodec.Decode(Current.Progress);
            AccessTools.Field(typeof(GameManager), "proposedQuest").SetValue(Framework.SingletonBehaviour<GameManager>.Instance,
                Current.ProposedQuest == null ? null : Framework.ScriptableEnum.GetValueFromGUID(Current.ProposedQuest));
            CampaignCodec.ApplyFinance(progress, Current, new Dictionary<string, float>(), plugin.Work);
            if (progress.currentQuestState != null)
                progress.currentQuestState.dress = plugin.Work.Current == null ? null
                    : DressCodec.Restore(plugin.Work.Current.Payload);
            // The first entry switches into the campaign; later reloads from Tick replace the one
            // already loaded.
            var entry = initial
                ? plugin.Work.Profile.EnterCampaign(progress)
                : plugin.Work.Profile.ReplaceCampaign(progress);
            bool more = false;
            System.Exception error = null;
            object current = null;
            while (true)
            {
                try { more = entry.MoveNext(); if (more) current = entry.Current; }
                catch (System.Exception e) { error = e; }
                if (!more || error != null) break;
                yield return current;
            }
            // Here joining is cleared but transition is not; the closing steps below still run and
            // then clear it.
            if (error != null)
            {
                Error = error.ToString();
                Fatal = true;
                plugin.Work.Profile.EmergencyRestore();
                joining = false;
            }
            // Recording the epoch and progress revision stops Tick from reloading or merging the
            // same state again; finances are forced to reapply.
            epoch = Current.Epoch;
            progressRevision = Current.ProgressRevision;
            financeRevision = -1;
            plugin.Work.ResetCampaignCache();
            transition = false;
        }

        /// <summary>
        /// True if any tutorial station button wraps a Button that is not interactable; false when
        /// no TutorialManager exists.
        /// </summary>
        internal static bool StationsLocked()
        {
            if (!Framework.SingletonBehaviour<TutorialManager>.HasInstance) return false;
            foreach (var name in StationButtons)
            {
                var flash = AccessTools.Field(typeof(TutorialManager), name)
                    .GetValue(Framework.SingletonBehaviour<TutorialManager>.Instance) as FlashButton;
                var button = flash == null ? null : AccessTools.Field(typeof(FlashButton), "_button").GetValue(flash) as UnityEngine.UI.Button;
                if (button != null && !button.interactable) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the Button component's enabled flag, unlike StationsLocked, which checks
        /// interactable.
        /// </summary>
        internal static bool DeskLocked()
        {
            if (!Framework.SingletonBehaviour<GameManager>.HasInstance) return false;
            var desk = CampaignActions.Desk();
            return desk != null && DeskButtons.Any(name =>
            {
                var b = AccessTools.Field(typeof(FrontDesk), name).GetValue(desk) as UnityEngine.UI.Button;
                return b != null && !b.enabled;
            });
        }

        // A guest's approval can leave the player locked while no action is
        // waiting to unlock it; recheck twice a second while the state is clear.
        float stationsCheckedAt;

        /// <summary>
        /// Re-enables station and desk buttons only when no campaign work is running, checking at
        /// most every 0.5 seconds.
        /// </summary>
        private void UnlockStations()
        {
            if (Time.realtimeSinceStartup < stationsCheckedAt) return;
            stationsCheckedAt = Time.realtimeSinceStartup + 0.5f;
            // Any of these counts as work in progress, including having no campaign at all.
            bool workActive = Current == null || Current.Busy != null ||
                (Current.Presentation != null && Current.Presentation.Active) || Processing ||
                CampaignActions.Desk().IsPresenting;
            if (workActive || transition) return;
            if (StationsLocked())
                Framework.SingletonBehaviour<TutorialManager>.Instance.EnableAllButtons(true);
            if (DeskLocked())
                AccessTools.Method(typeof(FrontDesk), "SetAllNavigationButtonsEnabled")
                    .Invoke(CampaignActions.Desk(), new object[] { true });
        }

        /// <summary>
        /// Returns the request id. The id is added to awaiting before sending so ReportOutcomes can
        /// find its receipt; a failed reply removes it, since no receipt will follow.
        /// </summary>
        public string Action(string action, string asset = null, int index = 0, DesignSpec design = null,
            string id = null)
        {
            id = id ?? Guid.NewGuid().ToString("N");
            awaiting.Add(id);
            var request = new Message
            {
                Kind = "campaign_request", RequestId = id, Action = action, Asset = asset,
                Index = index, Design = design,
                // A request typed while you are still in your own shop is for the
                // shared campaign you are about to enter; stamping it keeps the
                // host from applying it to the campaign you are still working in.
                CampaignEpoch = Current == null ? -1 : Current.Epoch
            };
            Send(request, reply => { if (!reply.Ok) awaiting.Remove(id); ResultError(reply, id); }, -1);
            return id;
        }

        /// <summary>
        /// Not added to awaiting: a buy's outcome is read from its receipt in ResultError when the
        /// reply arrives.
        /// </summary>
        public string Buy(string key, int quantity, string id = null)
        {
            id = id ?? Guid.NewGuid().ToString("N");
            var request = new Message { Kind = "campaign_buy", RequestId = id, Asset = key, Amount = quantity };
            Send(request, reply => ResultError(reply, id), -1);
            return id;
        }

        /// <summary>
        /// Needs this player's decor lease; without it nothing is sent and Error asks the player to
        /// edit decorations.
        /// </summary>
        public void Stock(AccessoryDefinition asset, float amount)
        {
            // Stocking decor accessories needs the decor piece, for both of you.
            var lease = plugin.Work.Current == null ? null
                : plugin.Work.Current.Parts.Find(p => p.Resource == "decor" && p.Owner == plugin.Work.PlayerId);
            if (lease == null) { Error = "Choose Edit decorations before changing accessory stock"; return; }
            string id = Guid.NewGuid().ToString("N");
            // Keys are "accessory/" plus the lower-cased GUID.
            string key = "accessory/" + asset.GUID.ToLowerInvariant();
            // Shown at once through the optimistic totals; the reply callback removes it and
            // forces finances to reapply from the host's numbers.
            optimistic[id] = new StockEntry { Key = key, Quantity = amount };
            Send(new Message { Kind = "campaign_stock", RequestId = id, Asset = key, Amount = amount,
                Lease = lease.Token },
                reply => { optimistic.Remove(id); financeRevision = -1; ResultError(reply, id); }, -1);
        }

        /// <summary>
        /// A failed reply sets Error; a checkpoint_failed code also makes the session Fatal. A
        /// successful reply is checked for a receipt error on the given id.
        /// </summary>
        internal void ResultError(Reply reply, string id = null)
        {
            if (!reply.Ok)
            {
                Error = Describe(reply.Error);
                if (reply.Error == "checkpoint_failed") Fatal = true;
                return;
            }
            // A purchase reports its outcome inside the journal entry, not as a
            // failed reply; without this the button just sits there doing nothing.
            var receipt = id == null || reply.State.Campaign == null ? null
                : reply.State.Campaign.Receipts.LastOrDefault(r => r.Id == id);
            if (receipt != null && receipt.Error != null) Error = Describe(receipt.Error);
        }

        /// <summary>
        /// An id is settled once it has a receipt or is listed in Seen; ids with neither stay for a
        /// later Tick. An id only in Seen is removed without a message.
        /// </summary>
        private void ReportOutcomes()
        {
            foreach (string id in awaiting.ToArray())
            {
                var receipt = Current.Receipts.LastOrDefault(r => r.Id == id);
                if (receipt == null && !Current.Seen.Contains(id)) continue;
                awaiting.Remove(id);
                // A declined or cancelled request is reported without a prefix;
                // other failures say whose side failed.
                bool yourOutcome = receipt != null && (receipt.Error == "declined_by_partner" ||
                    receipt.Error == "cancelled");
                if (receipt != null && receipt.Error != null)
                    Error = (yourOutcome ? "" : IsHost ? "That shared action failed: " : "The host could not do that: ")
                        + Describe(receipt.Error);
            }
        }

        /// <summary>
        /// Unknown codes are shown verbatim.
        /// </summary>
        internal static string Describe(string code) => code switch
        {
            "disconnected" => "Connection lost; that action was not applied",
            "not_enough_gold" => "Not enough shared coins",
            "not_enough_stock" => "Not enough of that accessory in shared stock",
            "item_unavailable" => "That item is not in the shared shop",
            "fabric_in_use" => "That fabric roll is being cut",
            "campaign_busy" => "Wait for the current shared action to finish",
            "campaign_queue_full" => "Too many shared actions are already waiting",
            "journal_full" => "This campaign has reached its request limit",
            "native_action_failed" => "the game reported an error",
            "declined_by_partner" => "Your partner declined that",
            "cancelled" => "Request cancelled",
            "partner_must_approve" => "Your partner has to approve this",
            "not_awaiting" => "That request is no longer waiting for approval",
            _ => code
        };

        /// <summary>
        /// Callbacks run first, so replies that arrived since the last frame update Error and
        /// awaiting before the checks below.
        /// </summary>
        public void Tick()
        {
            while (results.TryDequeue(out var result))
                result.Request.Done?.Invoke(result.Reply);
            if (awaiting.Count > 0 && Current != null) ReportOutcomes();
            KeepReplica();
            bool partnerInShop = PartnerInShop;
            if (partnerInShop && !partnerWasInShop && !Active && Current != null)
                plugin.Notify("Your friend is in the shared shop.");
            partnerWasInShop = partnerInShop;
            if (Active && Framework.SingletonBehaviour<GameManager>.HasInstance)
                UnlockStations();
            if (!IsHost && Framework.SingletonBehaviour<GameManager>.HasInstance)
                GuestConversation.Tick(plugin, this);
            // All later steps run only when connected, inside the shared shop, not loading or
            // busy, with a campaign and a game present.
            if (!plugin.Work.Connected || !joining || transition || !plugin.Work.Profile.Active ||
                plugin.Work.Profile.Busy || Current == null || !Framework.SingletonBehaviour<GameManager>.HasInstance)
                return;
            // A new epoch means the campaign was replaced as a whole, so the profile is reloaded
            // instead of merged.
            if (!Processing && epoch != Current.Epoch)
            {
                transition = true;
                plugin.RunWork(LoadProfile(false));
                return;
            }
            try
            {
                if (!Processing && progressRevision != Current.ProgressRevision)
                {
                    // Merge the campaign's shared progress object in place so the
                    // pages holding long-lived references (the collection) see it.
                    var decoded = CampaignCodec.Decode(Current.Progress);
                    CampaignCodec.Merge(decoded, PlayerProgress.Current, Framework.SingletonBehaviour<GameManager>.Instance.activeDress);
                    progressRevision = Current.ProgressRevision;
                    Refresh();
                }
                // Example: two pending stock changes of 3 and -1 for the same key give a total of
                // 2, which is applied on top of the host's finances.
                if (!Processing && financeRevision != Current.Revision)
                {
                    var optimisticTotals = optimistic.Values.GroupBy(s => s.Key)
                        .ToDictionary(g => g.Key, g => g.Sum(s => s.Quantity));
                    CampaignCodec.ApplyFinance(PlayerProgress.Current, Current, optimisticTotals, plugin.Work);
                    financeRevision = Current.Revision;
                    Refresh();
                }
                // Once the final quest is completed the game plays the ending.
                if (!Processing && !Frozen && endingPlayed != Current.Id &&
                    PlayerProgress.Current.HasCompletedQuest(QuestDefinition.FinalQuest))
                    Framework.SingletonBehaviour<GameManager>.Instance.PlayEndingSequence();
            }
            catch (Exception error)
            {
                Error = error.ToString();
                Fatal = true;
                return;
            }

            // Intents still waiting for the partner's approval are skipped.
            var next = Current.Queue.FirstOrDefault(i => !i.Awaiting);
            // Only one claim is in flight at a time, and only while the host is idle and nothing
            // is Busy.
            if (IsHost && !Processing && !claimPending && Current.Busy == null && next != null && plugin.Work.Idle)
            {
                var intent = Json.Copy(next);
                claimPending = true;
                // The generation is captured so Process and the commit stop if the connection is
                // replaced.
                int generation = plugin.Generation;
                Send(new Message { Kind = "campaign_claim", RequestId = intent.Id }, reply =>
                {
                    claimPending = false;
                    // pieces_busy and disconnected are not shown; claimPending is cleared, so the
                    // next Tick claims again.
                    if (reply.Ok) { Processing = true; plugin.RunWork(Process(intent, generation)); }
                    else if (reply.Error != "pieces_busy" && reply.Error != "disconnected") Error = reply.Error;
                }, generation);
            }
            // Publish is called on every Tick while the host runs an intent.
            if (IsHost && Processing) CampaignActions.Publish(this);
        }

        /// <summary>
        /// Runs one claimed intent on the host and always ends with a commit message: an accept
        /// carrying the captured progress and working dress, or a reject carrying the error text.
        /// </summary>
        private IEnumerator Process(CampaignIntent intent, int generation)
        {
            // Apply against a copy: if anything fails the host restores the
            // last agreed state, so no part of the action survives.
            string committed = CampaignCodec.Encode(PlayerProgress.Current);
            plugin.LogInfo("Shared action " + intent.Action + " started");
            var enumerator = CampaignActions.Execute(this, plugin.Work, intent);
            Exception error = null;
            while (true)
            {
                // Checked before every step, so a dropped or replaced connection stops the action
                // between steps.
                if (!plugin.Work.Connected || plugin.Generation != generation)
                {
                    error = new InvalidOperationException("Connection lost during a shared action; it will replay");
                    break;
                }
                bool more = false;
                object current = null;
                try { more = enumerator.MoveNext(); if (more) current = enumerator.Current; }
                catch (Exception e) { error = e; }
                if (!more || error != null) break;
                yield return current;
            }
            plugin.LogInfo("Shared action " + intent.Action + " " + (error == null ? "finished" : "failed: " + error.Message) +
                " (desk presenting=" + CampaignActions.Desk().IsPresenting + ")");
            Message commit;
            if (error != null)
            {
                Error = error.Message;
                // The progress captured before the action is merged back, so no partial result
                // remains in the game.
                CampaignCodec.Merge(CampaignCodec.Decode(committed),
                    PlayerProgress.Current, Framework.SingletonBehaviour<GameManager>.Instance.activeDress);
                // The reject names the error in Target so the host can record why the intent
                // failed.
                commit = new Message { Kind = "campaign_commit", RequestId = intent.Id,
                    Revision = Current.Revision, Action = "reject", Target = error.Message };
            }
            else
                commit = new Message { Kind = "campaign_commit", RequestId = intent.Id, Revision = Current.Revision,
                                       Campaign = CampaignCodec.Capture(Current.Id, PlayerProgress.Current),
                                       // Every action except measuring replaces the
                                       // shared copy of the dress.
                                       ReplaceDress = intent.Action != "measure",
                                       WorkingDress = CampaignCodec.WorkingDress(plugin.Work) };
            {
                // complete is set by the callback; lost marks a disconnect reply, which does not
                // make the session Fatal.
                bool complete = false, lost = false;
                Send(commit, reply =>
                {
                    complete = true;
                    if (reply.Error == "disconnected") lost = true;
                    else { ResultError(reply); if (!reply.Ok) Fatal = true; }
                }, generation);
                // Waits for the reply only while the same connection lasts; a new generation ends
                // the wait with complete still false.
                while (!complete && plugin.Work.Connected && plugin.Generation == generation)
                    yield return null;
                Processing = false;
                // A failed, lost or unfinished commit forces a reload of the campaign.
                if (error != null || lost || !complete) epoch = -1;
            }
        }

        /// <summary>
        /// Each refresh is skipped when its singleton is absent; RefreshUI is private and called by
        /// reflection.
        /// </summary>
        internal static void Refresh()
        {
            if (!Framework.SingletonBehaviour<GameManager>.HasInstance) return;
            AccessTools.Method(typeof(GameManager), "RefreshUI").Invoke(Framework.SingletonBehaviour<GameManager>.Instance, null);
            if (Framework.SingletonBehaviour<Shop>.HasInstance) Framework.SingletonBehaviour<Shop>.Instance.RefreshInventory();
            if (Framework.SingletonBehaviour<SidebarInventory>.HasInstance) Framework.SingletonBehaviour<SidebarInventory>.Instance.RefreshAccessories();
        }

        /// <summary>
        /// Private field names read by reflection from TutorialManager and FrontDesk; a renamed
        /// field makes AccessTools.Field return null.
        /// </summary>
        static readonly string[] StationButtons = { "sketchbookButtonFlash", "shopButtonFlash", "cuttingTableButtonFlash", "mannequinButtonFlash", "sewingButtonFlash" };
        static readonly string[] DeskButtons = { "fabricStoreButton", "cuttingRoomButton", "sewingDeskButton", "mannequinButton", "sketchBookButton", "measuringButton", "bellButton" };

        /// <summary>
        /// Immediate-mode GUI drawn every frame; GUI.enabled is set before each group of buttons to
        /// gate them.
        /// </summary>
        public void Draw()
        {
            if (Error != null) GUILayout.Label(Error);

            if (CanTakeOver)
            {
                GUILayout.Label("The host is unreachable. You have your own copy of this campaign; " +
                    "you can host it, and your partner joins you.", new GUIStyle(GUI.skin.label)
                    { wordWrap = true });
                if (GUILayout.Button("Host this campaign from your copy")) plugin.TakeOver();
            }

            bool gameReady = Framework.SingletonBehaviour<GameManager>.HasInstance;
            if (!gameReady && plugin.Work.Connected)
                GUILayout.Label("Click Play and load your shop; the shared campaign opens from there.",
                    new GUIStyle(GUI.skin.label) { wordWrap = true });
            // Start and Enter need a connection, no fatal error, no load in progress and a loaded
            // game.
            GUI.enabled = plugin.Work.Connected && !Fatal && !transition && gameReady;
            if (Current == null)
            {
                if (IsHost && !plugin.Work.Profile.Active)
                {
                    if (GUILayout.Button("Start a new shared campaign")) Start();
                }
                else GUILayout.Label("The host can start a shared campaign.");
            }
            if (Current != null)
            {
                GUILayout.Label("Shared coins: " + Current.Gold + " | Completed: " + Current.Completed);
                if (PlayerCount >= 2 && Active && !PartnerInShop)
                    GUILayout.Label(IsHost
                        ? "Your partner has not entered the shared shop yet."
                        : "Waiting for the host to click Enter shared shop. The bell " +
                          "and other shared actions run once they do.",
                        new GUIStyle(GUI.skin.label) { wordWrap = true });
                if (PlayerCount >= 2 && !Active && PartnerInShop)
                    GUILayout.Label("Your partner is in the shared shop. Click Enter shared " +
                        "shop to join them; until you do, your bell and customers stay in " +
                        "your own game.", new GUIStyle(GUI.skin.label) { wordWrap = true });
                if (!Active && GUILayout.Button("Enter shared shop")) Join();
                if (Active)
                {
                    // Approval buttons do not depend on transition or the game being loaded, only
                    // on connection and Fatal.
                    GUI.enabled = plugin.Work.Connected && !Fatal;
                    // Each player can approve or decline only their partner's request.
                    foreach (var intent in Current.Queue.Where(i => i.Awaiting).ToArray())
                    {
                        bool mine = intent.Player == plugin.Work.PlayerId;
                        GUILayout.Label(mine ? "Waiting for your partner to approve: " + Describe(intent)
                            : "Your partner wants to " + Describe(intent) + ".",
                            new GUIStyle(GUI.skin.label) { wordWrap = true });
                        GUILayout.BeginHorizontal();
                        if (!mine && GUILayout.Button("Approve")) Respond(intent.Id, true);
                        if (!mine && GUILayout.Button("Decline")) Respond(intent.Id, false);
                        // A player whose partner has left would otherwise be stuck
                        // holding their own request.
                        if (mine && PlayerCount < 2 && GUILayout.Button("Do it anyway (partner left)"))
                            Respond(intent.Id, true);
                        if (mine && GUILayout.Button("Cancel")) Respond(intent.Id, false);
                        GUILayout.EndHorizontal();
                    }
                    // Leaving stays locked while a shared action is running.
                    GUI.enabled = !Processing && Current.Busy == null;
                    if (GUILayout.Button("Return to my personal shop"))
                    {
                        plugin.Work.Leave();
                        // joining is cleared only if the profile is no longer active or is busy
                        // after Leave.
                        if (!plugin.Work.Profile.Active || plugin.Work.Profile.Busy) joining = false;
                    }
                }
            }
            // Saved-campaign slots are offered only to a host with a server who is outside the
            // shared shop.
            if (IsHost && !Active && plugin.Server != null)
            {
                GUI.enabled = plugin.Work.Connected && !Fatal && !transition;
                Slots.Draw();
            }
            // Reset so later GUI drawn this frame is not left disabled.
            GUI.enabled = true;
        }
    }
}
