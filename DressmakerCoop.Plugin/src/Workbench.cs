/*
 * Keeps one shared dress, the cooperative garment with the fixed shared id, in step between
 * players. Actions lock parts of that garment through requests queued by Send. Take hands those
 * requests out in batches, and Sent, Failed or Abandon turn each one into a result whose callback
 * runs only inside Tick. While a lock is held, a Job follows the local action, and Tick publishes
 * changed parts as part_edit messages at most every tenth of a second, releasing the lock once the
 * job is marked finished. Each Tick also applies the shared revision to the local dress through
 * ApplyRemote, skips parts this player holds, and checkpoints the dress to a recovery file.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Framework;
using HarmonyLib;
using UnityEngine;

namespace DressmakerCoop.Plugin
{
    internal sealed class Workbench
    {
        /// <summary>
        /// Id of the shared garment. Send stamps it on every outgoing message, and Observe picks
        /// the cooperative garment with this id.
        /// </summary>
        public const string SharedId = "workbench";

        private readonly CoopPlugin plugin;
        /// <summary>
        /// Number of requests queued by Send whose result Tick has not yet handled. Begin refuses
        /// new locks while it is above 8, and Draw disables its buttons while it is nonzero.
        /// </summary>
        private int pending;
        /// <summary>
        /// Real time before which Tick skips publishing job edits. It is set 0.1 seconds ahead
        /// after each publish pass.
        /// </summary>
        private float publishAt;
        /// <summary>
        /// Shared garment from the latest reply seen by Observe. It is null when the state holds no
        /// cooperative garment with the shared id.
        /// </summary>
        private Garment current;
        private string player;
        /// <summary>
        /// Fabric piece shown on the cutting table for the shared table state. ApplyRemote compares
        /// its fabric and length with the shared table to decide whether to rebuild it.
        /// </summary>
        private FabricPiece sharedFabric;
        /// <summary>
        /// True from BeginTransition until the wrapped enter or leave sequence ends or throws.
        /// Joined, Frozen and InputFrozen treat the bench as unusable during that time.
        /// </summary>
        private bool transitioning;
        /// <summary>
        /// Real time of the next recovery checkpoint; Tick keeps checkpoints one second apart.
        /// </summary>
        private float recoveryAt;
        /// <summary>
        /// Scene for which appliedRevision holds. A scene change forces a full reapply.
        /// </summary>
        private GameManager.Scene appliedScene;
        /// <summary>
        /// Together with sewButtonsSeams, this records the dress and seam signature last used to
        /// refresh the mannequin sew buttons, so UpdateSewButtons runs only when one of them
        /// changes.
        /// </summary>
        private Dress sewButtonsDress;
        private string sewButtonsSeams;
        /// <summary>
        /// Last sewing-complete value the mannequin scene was redrawn for.
        /// </summary>
        private bool shownComplete;
        private float decorTryAt;
        private float sewCheckAt;
        /// <summary>
        /// Last missing-sew-button report, so the same report is logged only once.
        /// </summary>
        private string sewReport;
        /// <summary>
        /// When diagnostics are on, automatic locking of decor on the Accessories tab runs only if
        /// this is set.
        /// </summary>
        internal static bool TestAutoDecor;
        /// <summary>
        /// Set when panel cut, cutout, fabric, position or table fabric state changed. Tick then
        /// recreates the cutting room cutouts once the room is not busy cutting.
        /// </summary>
        private bool cutoutsDirty;
        public volatile bool InSharedWork;
        public bool Bypass;
        public float TurningUntil;
        public volatile bool Connected;
        public string Error;
        /// <summary>
        /// Fabric piece being discarded. CaptureTable publishes it while this player owns the
        /// table, and a finished discard job clears it.
        /// </summary>
        private FabricPiece discarding;
        /// <summary>
        /// Real time of the next diagnostic log line; lines are ten seconds apart.
        /// </summary>
        private float diagnosticAt;

        internal readonly SharedWorkspace Profile = new SharedWorkspace();
        private readonly ConcurrentQueue<Request> requests = new ConcurrentQueue<Request>();
        private readonly ConcurrentQueue<Result> results = new ConcurrentQueue<Result>();
        /// <summary>
        /// Locks held by this player. A job stays here until its releasing edit is accepted or an
        /// edit is rejected.
        /// </summary>
        private readonly List<Job> jobs = new List<Job>();
        /// <summary>
        /// Kinds whose part_lock request still awaits a reply. Begin refuses a second request of
        /// the same kind.
        /// </summary>
        private readonly HashSet<string> requested = new HashSet<string>();
        /// <summary>
        /// Kinds that End was asked to finish before their lock arrived. The lock callback unlocks
        /// such a lease at once instead of starting the action.
        /// </summary>
        private readonly HashSet<string> released = new HashSet<string>();
        /// <summary>
        /// Shared revision last applied to the local dress; -1 forces the next ApplyRemote to run.
        /// Example: after a successful apply of revision 12 this holds 12, and Tick skips further
        /// applies until the revision changes.
        /// </summary>
        private long appliedRevision = -1L;
        /// <summary>
        /// Revision the sew buttons were last checked at; -1 forces a check.
        /// </summary>
        private long sewButtonsRevision = -1L;

        public Workbench(CoopPlugin plugin)
        {
            this.plugin = plugin;
        }

        public bool Joined
        {
            // True only while the shared profile is active and no enter or leave transition is
            // running.
            get { return Profile.Active && !transitioning; }
        }

        public bool Frozen
        {
            // Game state is frozen during a transition, while joined without a connection, or
            // while the campaign reports itself frozen.
            get
            {
                if (transitioning || (Profile.Active && !Connected))
                {
                    return true;
                }
                return plugin.Campaign != null && plugin.Campaign.Frozen;
            }
        }

        public bool InputFrozen
        {
            // Input is blocked in the same cases as Frozen except the campaign freeze. It is also
            // blocked while the profile is busy or the campaign is reloading.
            get
            {
                if (transitioning || Profile.Busy || (Profile.Active && !Connected))
                {
                    return true;
                }
                return plugin.Campaign != null && plugin.Campaign.Reloading;
            }
        }

        public Garment Current
        {
            get { return current; }
        }

        public string PlayerId
        {
            get { return player; }
        }

        public int HeldJobs
        {
            get { return jobs.Count; }
        }

        public bool Idle
        {
            // Idle once no lock is held and every queued request has had its result handled.
            get { return jobs.Count == 0 && pending == 0; }
        }

        internal void BeginDiscard(FabricPiece piece)
        {
            // Remembers the piece being discarded. The discard job's stability check and
            // CaptureTable read it.
            discarding = piece;
        }

        /// <summary>
        /// Hands out up to max queued requests of the given generation. A request queued under
        /// another generation is not returned; it gets a Disconnected result instead, so its
        /// callback still runs in Tick and pending is still lowered. Example: with max 4 and a
        /// queue of two stale requests followed by five current ones, the two stale ones become
        /// results and the first four current ones are returned.
        /// </summary>
        internal List<Request> Take(int generation, int max)
        {
            var batch = new List<Request>();
            Request request;
            while (batch.Count < max && requests.TryDequeue(out request))
            {
                if (request.Generation != generation)
                {
                    results.Enqueue(new Result { Request = request, Reply = CampaignSession.Disconnected() });
                }
                else
                {
                    batch.Add(request);
                }
            }
            return batch;
        }

        /// <summary>
        /// Pairs each request of a sent batch with its reply. The replies for this batch start at
        /// offset, so batch[i] takes replies[offset + i].
        /// </summary>
        internal void Sent(List<Request> batch, Reply[] replies, int offset)
        {
            for (int index = 0; index < batch.Count; index++)
            {
                results.Enqueue(new Result { Request = batch[index], Reply = replies[offset + index] });
            }
        }

        /// <summary>
        /// Gives every request of a batch that could not be sent a Disconnected reply, which keeps
        /// pending balanced.
        /// </summary>
        internal void Failed(List<Request> batch)
        {
            foreach (Request request in batch)
            {
                results.Enqueue(new Result { Request = request, Reply = CampaignSession.Disconnected() });
            }
        }

        /// <summary>
        /// Empties the request queue, answering each request with a Disconnected reply so its
        /// callback and the pending count are settled in the next Tick.
        /// </summary>
        internal void Abandon()
        {
            Request request;
            while (requests.TryDequeue(out request))
            {
                results.Enqueue(new Result { Request = request, Reply = CampaignSession.Disconnected() });
            }
        }

        /// <summary>
        /// Drops all local jobs without sending unlocks, and clears appliedRevision so the next
        /// Tick reapplies the shared state. A player left at the sewing machine is moved back to
        /// the mannequin. The notice about the undone action is shown only if a job was dropped or
        /// that move succeeded.
        /// </summary>
        internal void Reconnected()
        {
            bool undone = jobs.Count > 0;
            jobs.Clear();
            appliedRevision = -1L;
            Error = null;
            if (Profile.Active && SingletonBehaviour<GameManager>.HasInstance && SingletonBehaviour<GameManager>.Instance.CurrentScene == GameManager.Scene.Sewing)
            {
                try
                {
                    Profile.Navigate(GameManager.Scene.Mannequin);
                    undone = true;
                }
                catch (Exception e)
                {
                    plugin.WorkNotice("Could not leave the sewing machine after reconnecting: " + e.Message);
                }
            }
            if (undone)
            {
                plugin.WorkNotice("Reconnected. The unfinished piece action was undone; start it again.");
            }
        }

        /// <summary>
        /// Every outgoing message goes through here. It is stamped with the shared garment id,
        /// counted in pending, and tagged with the current generation so Take can turn it away
        /// after a reconnect; then the session is woken. The callback, if any, runs later in Tick.
        /// </summary>
        private void Send(Message message, Action<Reply> done)
        {
            message.Garment = SharedId;
            pending++;
            requests.Enqueue(new Request { Message = message, Done = done, Generation = plugin.Generation });
            plugin.WakeSession();
        }

        public void Observe(Reply reply)
        {
            // Caches the player id and the shared cooperative garment. current becomes null when
            // the state holds no such garment.
            player = reply.Player;
            current = reply.State.Garments.Find(g => g.Id == SharedId && g.Cooperative);
        }

        public bool Requested(string kind)
        {
            return requested.Contains(kind);
        }

        public bool PartnerHolds(string resource)
        {
            // True when the resource is leased by another player. Unowned parts and parts held by
            // this player give false.
            return current != null && current.Parts.Any(p => p.Resource == resource && p.Owner != null && p.Owner != player);
        }

        public bool Own(string resource)
        {
            return current != null && current.Parts.Any(p => p.Resource == resource && p.Owner == player);
        }

        /// <summary>
        /// Offers the active local dress as a new shared garment. The dress is sent with Finished
        /// cleared, together with its seams as pairs of panel indexes, the panel layout and the
        /// table fabric. Failures, whether before sending or in the reply, end up in Error rather
        /// than being thrown.
        /// </summary>
        public void Create()
        {
            try
            {
                if (!Connected || current != null || !SingletonBehaviour<GameManager>.HasInstance || SingletonBehaviour<GameManager>.Instance.activeDress == null)
                {
                    throw new InvalidOperationException("Open a dress before starting a shared workbench");
                }
                Dress model = SingletonBehaviour<GameManager>.Instance.activeDress;
                WireDress wire = DressWire.Decode(DressCodec.Capture(model.state));
                wire.Finished = false;
                // Each panel join becomes a pair of indexes into PanelPieces. Example: a join
                // between the first and third panels becomes A = 0, B = 2.
                List<SeamTopology> topology = model.panelJoins
                    .Select(j => new SeamTopology { A = model.PanelPieces.IndexOf(j.panel), B = model.PanelPieces.IndexOf(j.connectedPanel) })
                    .ToList();
                var message = new Message
                {
                    Kind = "collaborate",
                    Payload = DressWire.Encode(wire),
                    Topology = topology,
                    Layout = CaptureLayout(false),
                    Table = CaptureTable()
                };
                Send(message, reply =>
                {
                    if (!reply.Ok)
                    {
                        Error = reply.Error;
                    }
                });
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }

        /// <summary>
        /// Enters the shared dress. It closes any preview and forgets the cached table fabric and
        /// applied revision so ApplyRemote rebuilds both. It then runs the profile's enter sequence
        /// as a transition. Nothing happens unless the bench is connected, a shared garment exists,
        /// and no profile or transition is active.
        /// </summary>
        public void Join()
        {
            if (current == null || Profile.Active || transitioning || !Connected)
            {
                return;
            }
            if (plugin.Preview.Viewing)
            {
                plugin.Preview.Exit(false);
            }
            sharedFabric = null;
            appliedRevision = -1L;
            BeginTransition(Profile.Enter(current.Payload));
        }

        /// <summary>
        /// While disconnected, the dress is checkpointed and local jobs are dropped, so leaving can
        /// go ahead. While connected, leaving waits until no job is held and no request is pending.
        /// </summary>
        public void Leave()
        {
            if (!Connected)
            {
                SaveRecovery();
                jobs.Clear();
            }
            if (transitioning || (Connected && (jobs.Count != 0 || pending != 0)))
            {
                Error = "Finish or cancel the current interaction first";
                return;
            }
            if (Profile.Active)
            {
                plugin.Campaign.HideEnding();
                BeginTransition(Profile.Leave());
            }
        }

        private void BeginTransition(IEnumerator body)
        {
            // Marks the bench as transitioning and in shared work, then hands the wrapped sequence
            // to the plugin's work runner.
            transitioning = true;
            InSharedWork = true;
            plugin.RunWork(Transition(body));
        }

        /// <summary>
        /// Steps the body by hand because C# does not allow yield return inside a try block that
        /// has a catch clause. Each step is taken inside try and then yielded outside it. When the
        /// body ends or throws, transitioning clears and InSharedWork follows whether the profile
        /// ended up active. A thrown step is stored in Error, and the profile is asked to restore
        /// itself.
        /// </summary>
        private IEnumerator Transition(IEnumerator body)
        {
            while (true)
            {
                Exception failure = null;
                bool more = false;
                object step = null;
                try
                {
                    more = body.MoveNext();
                    if (more)
                    {
                        step = body.Current;
                    }
                }
                catch (Exception e)
                {
                    failure = e;
                }
                if (failure == null && more)
                {
                    yield return step;
                    continue;
                }
                if (failure != null)
                {
                    Error = failure.ToString();
                    try
                    {
                        Profile.EmergencyRestore();
                    }
                    catch (Exception e)
                    {
                        plugin.WorkNotice(e.ToString());
                    }
                }
                transitioning = false;
                InSharedWork = Profile.Active;
                yield break;
            }
        }

        /// <summary>
        /// Requests a lock on the given resources and runs action once it is granted. Only one
        /// request or job per kind is allowed at a time, and no lock is asked for while more than 8
        /// requests are pending.
        /// </summary>
        internal void Begin(string kind, string[] resources, PatternPanel panel, Action action)
        {
            if (!Joined || !Connected || Frozen)
            {
                return;
            }
            if (jobs.Any(j => j.Kind == kind) || requested.Contains(kind) || pending > 8)
            {
                Error = "Finish the current " + kind + " interaction first";
                return;
            }
            // The kind stays in requested until the reply arrives. This blocks duplicates and lets
            // End mark the kind for early release.
            requested.Add(kind);
            var message = new Message();
            message.Kind = "part_lock";
            message.Resources = resources;
            Send(message, reply =>
            {
                requested.Remove(kind);
                // If End ran while the request was in flight, the lock is returned at once and the
                // action never runs.
                bool releasedEarly = released.Remove(kind);
                if (!reply.Ok)
                {
                    Error = reply.Error == "part_busy" ? "Your partner is working on that piece" : CampaignSession.Describe(reply.Error);
                    return;
                }
                Garment garment = reply.State.Garments.Find(g => g.Id == SharedId);
                Error = null;
                // The lease is the part this player now owns among the requested resources. Its
                // token names the lock in later edits and unlocks.
                PartLease lease = garment.Parts.First(p => p.Owner == player && Framework.CollectionExtensions.Contains(resources, p.Resource));
                if (releasedEarly)
                {
                    Send(new Message { Kind = "part_unlock", Lease = lease.Token }, null);
                    return;
                }
                // Started records the frame, so Tick's completion checks wait a couple of frames
                // before judging the action.
                var job = new Job { Kind = kind, Token = lease.Token, Panel = panel, Started = Time.frameCount };
                jobs.Add(job);
                try
                {
                    // Applying with the new token overwrites the just-locked parts with the shared
                    // state before the local action starts, while other parts this player holds
                    // stay as they are. If applying or the action throws, the job is marked
                    // finished so the next publish releases the lock.
                    ApplyRemote(lease.Token);
                    Bypass = true;
                    action();
                }
                catch (Exception e)
                {
                    Error = e.ToString();
                    job.Finished = true;
                    plugin.WorkNotice(Error);
                }
                finally
                {
                    Bypass = false;
                }
            });
        }

        /// <summary>
        /// Locks every seam on the sewing line the controller builds from this join, each named
        /// seam/ plus the join's index in the active dress. Example: a line made of joins 4, 5 and
        /// 4 again yields seam/4 and seam/5.
        /// </summary>
        public string[] SewingResources(SewingController controller, PanelJoin join)
        {
            List<PanelJoin> line;
            PatternPanel panel;
            controller.ConstructSewingLine(join, out line, out panel);
            return line
                .Select(j => "seam/" + SingletonBehaviour<GameManager>.Instance.activeDress.panelJoins.IndexOf(j))
                .Distinct()
                .ToArray();
        }

        public void StartSew(SewingController controller, PanelJoin join)
        {
            Begin("sewing", SewingResources(controller, join), null, () => controller.InitializeWith(join));
        }

        public void EndAll(string prefix)
        {
            // Collects the kinds of held jobs and pending requests that begin with prefix,
            // compared ordinally. Distinct ends each kind once.
            string[] kinds = jobs.Select(j => j.Kind)
                .Concat(requested)
                .Where(k => k.StartsWith(prefix, StringComparison.Ordinal))
                .Distinct()
                .ToArray();
            foreach (string kind in kinds)
            {
                End(kind);
            }
        }

        /// <summary>
        /// Marks held jobs of this kind finished, so the next publish sends their releasing edit.
        /// If the kind has no job yet but its lock is still requested, it is recorded in released
        /// so the lock is handed back as soon as it arrives.
        /// </summary>
        public void End(string kind)
        {
            bool found = false;
            foreach (Job job in jobs.Where(j => j.Kind == kind))
            {
                job.Finished = true;
                found = true;
            }
            if (!found && requested.Contains(kind))
            {
                released.Add(kind);
                if (RuntimeCheck.Enabled)
                {
                    Debug.Log("COOP_EARLY_RELEASE " + kind + "\n" + Environment.StackTrace);
                }
            }
        }

        /// <summary>
        /// One main-thread step, in this order: run reply callbacks, drop locks if the game manager
        /// is gone, and log diagnostics. Then, only while joined and connected with the campaign
        /// idle, it checkpoints, applies the shared revision, refreshes mannequin UI, manages the
        /// decor tab lock, rebuilds cutouts, decides which jobs are finished, and publishes their
        /// edits.
        /// </summary>
        public void Tick()
        {
            Result result;
            while (results.TryDequeue(out result))
            {
                // pending is lowered once per result, matching the increment in Send.
                pending--;
                if (result.Request.Done != null)
                {
                    result.Request.Done(result.Reply);
                }
            }

            // Without a game manager there is no local dress. Every held lease is unlocked and the
            // profile detached instead of applying anything.
            if (Profile.Active && !SingletonBehaviour<GameManager>.HasInstance)
            {
                foreach (Job job in jobs)
                {
                    Send(new Message { Kind = "part_unlock", Lease = job.Token }, null);
                }
                jobs.Clear();
                Profile.Detach();
                InSharedWork = false;
                return;
            }

            // A diagnostic line is logged every ten seconds. In the jobs list, * marks a finished
            // job and ~ a job with an edit in flight.
            if (RuntimeCheck.Enabled && Time.realtimeSinceStartup >= diagnosticAt)
            {
                diagnosticAt = Time.realtimeSinceStartup + 10f;
                string locks = current != null
                    ? string.Join(",", current.Parts
                        .Where(p => p.Owner != null)
                        .Select(p => p.Resource + (p.Owner == player ? "(mine)" : "(partner)"))
                        .ToArray())
                    : "-";
                Debug.Log("COOP_WORK active=" + Profile.Active
                    + " transitioning=" + transitioning
                    + " frozen=" + Frozen
                    + " jobs=" + string.Join(",", jobs.Select(j => j.Kind + (j.Finished ? "*" : "") + (j.Sending ? "~" : "")).ToArray())
                    + " pending=" + pending
                    + " requested=" + string.Join(",", requested.ToArray())
                    + " busy=" + (plugin.Campaign.Current == null ? "-" : plugin.Campaign.Current.Busy)
                    + " locks=" + locks
                    + " error=" + Error);
            }

            if (!Profile.Active || transitioning || current == null || !SingletonBehaviour<GameManager>.HasInstance)
            {
                return;
            }
            // While the campaign is frozen or busy, nothing is applied, checkpointed or published.
            if (plugin.Campaign != null && plugin.Campaign.Active && (plugin.Campaign.Frozen || plugin.Campaign.Current.Busy != null))
            {
                return;
            }
            if (Time.realtimeSinceStartup >= recoveryAt)
            {
                recoveryAt = Time.realtimeSinceStartup + 1f;
                SaveRecovery();
            }
            // Editing through the profile is allowed only while connected. A lost connection
            // pauses shared input here and leaves the message in Error.
            Profile.CanEdit = Connected;
            if (!Connected)
            {
                Error = "Connection lost: shared input is paused while reconnecting";
                return;
            }

            GameManager manager = SingletonBehaviour<GameManager>.Instance;
            // A scene change resets appliedRevision, so the whole shared state is applied again to
            // the new scene.
            if (manager.CurrentScene != appliedScene)
            {
                appliedScene = manager.CurrentScene;
                appliedRevision = -1L;
            }
            // An error while applying stops this Tick before any UI refresh or publishing.
            // appliedRevision stays unchanged, so the next Tick tries again.
            try
            {
                ApplyRemote(null);
            }
            catch (Exception e)
            {
                Error = e.ToString();
                plugin.WorkNotice(Error);
                return;
            }

            // Sew buttons are refreshed only on the mannequin scene, with no panel selected and
            // the profile idle. The revision is recorded only when that check actually runs.
            if (current.Revision != sewButtonsRevision || !ReferenceEquals(manager.activeDress, sewButtonsDress))
            {
                if (manager.CurrentScene == GameManager.Scene.Mannequin && SingletonBehaviour<MannequinScene>.HasInstance && !Profile.Busy
                    && (!SingletonBehaviour<SharedPanelInteractor>.HasInstance || SingletonBehaviour<SharedPanelInteractor>.Instance.SelectedPanel == null))
                {
                    sewButtonsRevision = current.Revision;
                    Dress model = manager.activeDress;
                    // Signature of what decides the buttons: the seams held by the partner,
                    // sorted, then the counts of stitched joins and of panels placed on the
                    // mannequin. Example: the partner holding seam/3 and seam/1, with 2 stitched
                    // joins and 4 placed panels, gives seam/1,seam/3|2|4.
                    string seams = model != null
                        ? string.Join(",", current.Parts
                                .Where(p => p.Owner != null && p.Owner != player && p.Resource.StartsWith("seam/", StringComparison.Ordinal))
                                .Select(p => p.Resource)
                                .OrderBy(r => r, StringComparer.Ordinal)
                                .ToArray())
                            + "|" + model.panelJoins.Count(j => j.state.hasBeenStitched)
                            + "|" + model.PanelPieces.Count(p => p.state.placedOnMannequin)
                        : "";
                    if (!ReferenceEquals(model, sewButtonsDress) || seams != sewButtonsSeams)
                    {
                        sewButtonsDress = model;
                        sewButtonsSeams = seams;
                        AccessTools.Method(typeof(MannequinScene), "UpdateSewButtons").Invoke(SingletonBehaviour<MannequinScene>.Instance, new object[] { false });
                    }
                }
            }

            if (manager.CurrentScene == GameManager.Scene.Mannequin && SingletonBehaviour<MannequinScene>.HasInstance && Time.realtimeSinceStartup >= sewCheckAt)
            {
                LogMissingSewButtons();
            }

            // The mannequin scene is redrawn through its Show method each time sewing completion
            // flips, in either direction, once the profile is idle.
            bool complete = manager.activeDress != null && manager.activeDress.state.sewingComplete;
            if (complete != shownComplete && manager.CurrentScene == GameManager.Scene.Mannequin && SingletonBehaviour<MannequinScene>.HasInstance && !Profile.Busy)
            {
                shownComplete = complete;
                AccessTools.Method(typeof(MannequinScene), "Show").Invoke(SingletonBehaviour<MannequinScene>.Instance, null);
            }

            // Being on the Accessories tab asks for the decor lock at most once a second. While
            // the partner holds decor, a message explains the wait instead. Leaving the tab ends
            // the tab's lock, whether it is held or still requested.
            if (!RuntimeCheck.Enabled || TestAutoDecor)
            {
                bool onAccessories = manager.CurrentScene == GameManager.Scene.Mannequin
                    && SingletonBehaviour<SidebarInventory>.HasInstance
                    && SingletonBehaviour<SidebarInventory>.Instance.CurrentTab == SidebarInventory.Tab.Accessories;
                bool holding = requested.Contains("decorating-tab") || jobs.Any(j => j.Kind == "decorating-tab" && !j.Finished);
                if (onAccessories && !holding && !Own("decor") && Time.realtimeSinceStartup >= decorTryAt)
                {
                    decorTryAt = Time.realtimeSinceStartup + 1f;
                    if (PartnerHolds("decor"))
                    {
                        Error = "Your partner is decorating; accessories open here once they leave their Accessories tab";
                    }
                    else
                    {
                        Begin("decorating-tab", new[] { "decor" }, null, () => { });
                    }
                }
                else if (!onAccessories && holding)
                {
                    End("decorating-tab");
                }
            }

            // Cutouts are rebuilt only when the cutting room is not busy cutting. Afterwards, only
            // cutouts taken from the fabric piece on display stay active.
            if (cutoutsDirty && SingletonBehaviour<CuttingRoom>.HasInstance
                && !(bool)AccessTools.Property(typeof(CuttingRoom), "BusyCutting").GetValue(SingletonBehaviour<CuttingRoom>.Instance, null))
            {
                AccessTools.Method(typeof(CuttingRoom), "RecreateAllCutouts").Invoke(SingletonBehaviour<CuttingRoom>.Instance, null);
                var displayed = (FabricPiece)AccessTools.Field(typeof(CuttingRoom), "_displayedFabricPiece").GetValue(SingletonBehaviour<CuttingRoom>.Instance);
                var cutouts = (List<CutoutPatternPiece>)AccessTools.Field(typeof(CuttingRoom), "_cutOutPieces").GetValue(SingletonBehaviour<CuttingRoom>.Instance);
                foreach (CutoutPatternPiece cutout in cutouts)
                {
                    cutout.gameObject.SetActive(ReferenceEquals(cutout.cutOutFrom, displayed));
                }
                cutoutsDirty = false;
            }

            // Each kind of job is judged finished from game state by its own rule. Most rules wait
            // more than two frames after the lock so the action has started.
            foreach (Job job in jobs)
            {
                // A cutting job ends once its panel is no longer being cut and the room is idle.
                // Even then, it ends only when the panel is cut or two seconds have passed since
                // the job was created.
                if (job.Kind == "cutting" && Time.frameCount > job.Started + 2 && job.Panel != null && !job.Panel.beingCut
                    && !(bool)AccessTools.Property(typeof(CuttingRoom), "BusyCutting").GetValue(SingletonBehaviour<CuttingRoom>.Instance, null))
                {
                    if (job.Panel.state.hasBeenCut || Time.realtimeSinceStartup > job.StartedAt + 2f)
                    {
                        job.Finished = true;
                    }
                }
                if (job.Kind == "sewing" && Time.frameCount > job.Started + 2 && manager.CurrentScene != GameManager.Scene.Sewing)
                {
                    job.Finished = true;
                }
                if (job.Kind == "turning" && Time.realtimeSinceStartup > TurningUntil)
                {
                    job.Finished = true;
                }
                // A returning job ends when its panel stops animating or after three seconds.
                if (job.Kind.StartsWith("returning/", StringComparison.Ordinal) && Time.frameCount > job.Started + 2 && job.Panel != null)
                {
                    if (!(bool)AccessTools.Field(typeof(PatternPanel), "animating").GetValue(job.Panel) || Time.realtimeSinceStartup > job.StartedAt + 3f)
                    {
                        job.Finished = true;
                    }
                }
                // A discard job ends when three things hold: the discarded piece's length has
                // stayed the same for more than 20 consecutive Ticks, at least 10 frames have
                // passed, and the game allows scene changes. Example: a length that shrinks and
                // then holds at 1.5 resets Stable to 0 on each change, and the job finishes on the
                // 21st unchanged Tick after it settles.
                if (job.Kind == "discard" && !job.Finished)
                {
                    float length = discarding == null ? 0f : discarding.length;
                    job.Stable = length == job.Length ? job.Stable + 1 : 0;
                    job.Length = length;
                    if (Time.frameCount > job.Started + 10
                        && (bool)AccessTools.Field(typeof(GameManager), "allowSceneChange").GetValue(manager)
                        && job.Stable > 20)
                    {
                        job.Finished = true;
                    }
                }
            }

            // Edits are published at most every 0.1 seconds of real time.
            if (Time.realtimeSinceStartup < publishAt)
            {
                return;
            }
            publishAt = Time.realtimeSinceStartup + 0.1f;
            foreach (Job job in jobs.ToArray())
            {
                // A job with an edit in flight is skipped, so each job has at most one edit
                // outstanding.
                if (job.Sending)
                {
                    continue;
                }
                Message edit;
                try
                {
                    edit = PieceEdit(job.Token);
                }
                catch (Exception e)
                {
                    Error = e.Message;
                    continue;
                }
                // The JSON of the edit serves as its signature. An unfinished job whose signature
                // matches the last accepted edit sends nothing. A finished job always sends, with
                // Release set, even when nothing changed.
                string signature = Convert.ToBase64String(Json.Encode(edit));
                if (!job.Finished && job.LastSent == signature)
                {
                    continue;
                }
                job.Sending = true;
                bool releasing = job.Finished;
                edit.Release = releasing;
                // A rejected edit drops the job and asks for an unlock. An accepted edit records
                // its signature. When it was the releasing edit, the job is removed, and for a
                // discard the discarded piece is forgotten.
                Send(edit, reply =>
                {
                    job.Sending = false;
                    if (!reply.Ok)
                    {
                        Error = reply.Error;
                        jobs.Remove(job);
                        Send(new Message { Kind = "part_unlock", Lease = job.Token }, null);
                        return;
                    }
                    job.LastSent = signature;
                    if (releasing)
                    {
                        jobs.Remove(job);
                        if (job.Kind == "discard")
                        {
                            discarding = null;
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Builds the part_edit for a lease from the local dress. Only the parts the lease covers
        /// go into the patch, while the table state is always included. If the token covers no
        /// known part, the whole dress and layout are sent instead.
        /// </summary>
        private Message PieceEdit(string token)
        {
            WireDress wire = DressCodec.Wire(SingletonBehaviour<GameManager>.Instance.activeDress.state);
            CuttingTable table = CaptureTable();
            List<string> resources = current.Parts.Where(p => p.Token == token).Select(p => p.Resource).ToList();
            if (resources.Count == 0)
            {
                return new Message { Kind = "part_edit", Lease = token, Payload = DressWire.Encode(wire), Layout = CaptureLayout(false), Table = table };
            }
            var patch = new DressPatch();
            var layoutPatch = new List<PanelLayout>();
            List<PanelLayout> layout = null;
            // Resources map to patch entries by prefix: panel/N adds that panel and its layout
            // entry, seam/N adds that join, decor adds the whole accessory list, accessory/N adds
            // one accessory if it exists, and fit adds the measurements and mannequin colour.
            // Example: panel/2 and seam/5 give Panels with index 2, LayoutPatch with layout[2],
            // and Joins with index 5.
            foreach (string resource in resources)
            {
                if (resource.StartsWith("panel/", StringComparison.Ordinal))
                {
                    int index = int.Parse(resource.Substring(6));
                    patch.Panels.Add(new IndexedPanel { Index = index, Panel = wire.Panels[index] });
                    if (layout == null)
                    {
                        // Layout is captured once for all panels of the lease. Outside the cutting
                        // scene, CaptureLayout returns the shared layout, so those positions go
                        // back unchanged.
                        layout = CaptureLayout(false);
                    }
                    layoutPatch.Add(layout[index]);
                }
                else if (resource.StartsWith("seam/", StringComparison.Ordinal))
                {
                    int index = int.Parse(resource.Substring(5));
                    patch.Joins.Add(new IndexedJoin { Index = index, Join = wire.Joins[index] });
                }
                else if (resource == "decor")
                {
                    patch.Accessories = wire.Accessories;
                }
                else if (resource.StartsWith("accessory/", StringComparison.Ordinal))
                {
                    int index = int.Parse(resource.Substring(10));
                    if (index < wire.Accessories.Count)
                    {
                        patch.AccessoryEdits.Add(new IndexedAccessory { Index = index, Accessory = wire.Accessories[index] });
                    }
                }
                else if (resource == "fit")
                {
                    patch.Fit = true;
                    patch.Bust = wire.Bust;
                    patch.Waist = wire.Waist;
                    patch.Hips = wire.Hips;
                    patch.MannequinColor = wire.MannequinColor;
                }
            }
            return new Message { Kind = "part_edit", Lease = token, Patch = patch, LayoutPatch = layoutPatch, Table = table };
        }

        public void Shutdown()
        {
            // Checkpoints the shared dress before detaching the profile.
            SaveRecovery();
            Profile.Detach();
            InSharedWork = false;
        }

        private static WireVector V(Vector3 p)
        {
            return new WireVector { X = p.x, Y = p.y, Z = p.z };
        }

        private static WireRotation Q(Quaternion p)
        {
            return new WireRotation { X = p.x, Y = p.y, Z = p.z, W = p.w };
        }

        /// <summary>
        /// Outside the cutting scene, while joined, a copy of the shared layout is returned, so
        /// only the cutting scene reads panel transforms from the world; force always reads them.
        /// Each entry keeps the panel's index, world position, rotation, and whether its object is
        /// active.
        /// </summary>
        public List<PanelLayout> CaptureLayout(bool force = false)
        {
            if (!force && current != null && Profile.Active && SingletonBehaviour<GameManager>.Instance.CurrentScene != GameManager.Scene.Cutting)
            {
                return Json.Copy(current.Layout);
            }
            Dress model = SingletonBehaviour<GameManager>.Instance.activeDress;
            return model.PanelPieces
                .Select((p, i) => new PanelLayout
                {
                    Index = i,
                    Position = V(p.WorldObj.transform.position),
                    Rotation = Q(p.WorldObj.transform.rotation),
                    Visible = p.WorldObj.activeSelf
                })
                .ToList();
        }

        /// <summary>
        /// Chooses the table fabric to publish; the first match wins. In a campaign the order is: a
        /// piece being discarded, if this player owns the table and the piece has left the owned
        /// list, with length at least 0.001; then the displayed piece if the shop owns it; then the
        /// shared table fabric, with the stock quantity as length, if any is in stock; else an
        /// empty table. Outside a campaign the order is: the displayed piece, a copy of the shared
        /// table, the first panel fabric with length 10, or an empty table.
        /// </summary>
        public CuttingTable CaptureTable()
        {
            FabricPiece displayed = SingletonBehaviour<CuttingRoom>.HasInstance
                ? (FabricPiece)AccessTools.Field(typeof(CuttingRoom), "_displayedFabricPiece").GetValue(SingletonBehaviour<CuttingRoom>.Instance)
                : null;
            if (plugin.Campaign != null && plugin.Campaign.Active)
            {
                if (discarding != null && discarding.fabric != null && Own("table") && !PlayerProgress.Current.ownedFabricPieces.Contains(discarding))
                {
                    return new CuttingTable { Fabric = discarding.fabric.GUID.ToLowerInvariant(), Length = Math.Max(0.001f, discarding.length) };
                }
                if (displayed != null && displayed.fabric != null && PlayerProgress.Current.ownedFabricPieces.Contains(displayed))
                {
                    return new CuttingTable { Fabric = displayed.fabric.GUID.ToLowerInvariant(), Length = displayed.length };
                }
                if (current != null && current.Table.Fabric != null)
                {
                    StockEntry stock = plugin.Campaign.Current.Stock.Find(s => s.Key == "fabric/" + current.Table.Fabric);
                    if (stock != null && stock.Quantity > 0f)
                    {
                        return new CuttingTable { Fabric = current.Table.Fabric, Length = stock.Quantity };
                    }
                }
                return new CuttingTable();
            }
            if (displayed != null && displayed.fabric != null)
            {
                return new CuttingTable { Fabric = displayed.fabric.GUID.ToLowerInvariant(), Length = displayed.length };
            }
            if (current != null)
            {
                return Json.Copy(current.Table);
            }
            PanelState cutPanel = SingletonBehaviour<GameManager>.Instance.activeDress.state.panelStates.FirstOrDefault(p => p.fabric != null);
            if (cutPanel == null)
            {
                return new CuttingTable();
            }
            return new CuttingTable { Fabric = cutPanel.fabric.GUID.ToLowerInvariant(), Length = 10f };
        }

        private static bool Equal<T>(T a, T b)
        {
            // Values count as equal when their JSON encodings match exactly, which compares every
            // serialized field without an equality method per type.
            return Convert.ToBase64String(Json.Encode(a)) == Convert.ToBase64String(Json.Encode(b));
        }

        private static string RecoveryPath
        {
            // Recovery file in the BepInEx config folder, under DressmakerCoop.
            get { return Path.Combine(Path.Combine(Paths.ConfigPath, "DressmakerCoop"), "workbench-recovery.json"); }
        }

        /// <summary>
        /// Checkpoints the shared garment with the local dress payload and layout in place of the
        /// shared ones; it is skipped unless joined with the profile idle. The new file is written
        /// beside the old one and then swapped in, so a failed write leaves the previous checkpoint
        /// intact. Errors go to Error.
        /// </summary>
        private void SaveRecovery()
        {
            if (current == null || !Profile.Active || Profile.Busy)
            {
                return;
            }
            try
            {
                Garment snapshot = Json.Copy(current);
                snapshot.Payload = DressCodec.Capture(SingletonBehaviour<GameManager>.Instance.activeDress.state);
                snapshot.Layout = CaptureLayout(false);
                Directory.CreateDirectory(Path.GetDirectoryName(RecoveryPath));
                string temporary = RecoveryPath + ".tmp";
                File.WriteAllBytes(temporary, Json.Encode(snapshot));
                if (File.Exists(RecoveryPath))
                {
                    File.Replace(temporary, RecoveryPath, null);
                }
                else
                {
                    File.Move(temporary, RecoveryPath);
                }
            }
            catch (Exception e)
            {
                Error = "Recovery checkpoint: " + e.Message;
            }
        }

        /// <summary>
        /// Offers the saved checkpoint as a new shared garment, using its payload, topology, table
        /// and layout. Read, decode and reply errors end up in Error.
        /// </summary>
        private void Recover()
        {
            try
            {
                Garment saved = Json.Decode<Garment>(File.ReadAllBytes(RecoveryPath));
                DressCodec.Restore(saved.Payload);
                var message = new Message
                {
                    Kind = "collaborate",
                    Payload = saved.Payload,
                    Topology = saved.Topology,
                    Table = saved.Table,
                    Layout = saved.Layout
                };
                Send(message, reply =>
                {
                    if (!reply.Ok)
                    {
                        Error = reply.Error;
                    }
                });
            }
            catch (Exception e)
            {
                Error = e.Message;
            }
        }

        /// <summary>
        /// Changes one accessory in place when possible. The index must exist in both lists, and
        /// the item must not be a path, must share its state object with the dress list, and must
        /// keep the same definition. Otherwise it returns false and ApplyRemote rebuilds the
        /// accessories from that index. While the state and transform change, the item is taken out
        /// of the batch renderer and registered again afterwards.
        /// </summary>
        private static bool UpdateAccessory(Dress model, int index, AccessoryItemState state)
        {
            if (index >= model.AccessoryItems.Count || index >= model.state.accessoryStates.Count)
            {
                return false;
            }
            AccessoryItem item = model.AccessoryItems[index];
            if (item == null || item is AccessoryItemPath || !ReferenceEquals(item.state, model.state.accessoryStates[index]) || item.state.definition != state.definition)
            {
                return false;
            }
            var batcher = (AccessoryBatchRenderer)AccessTools.Property(typeof(Dress), "AccessoryBatcher").GetValue(model, null);
            if (batcher != null)
            {
                batcher.Unregister(item);
            }
            model.state.accessoryStates[index] = state;
            item.state = state;
            item.transform.localPosition = state.placedPos;
            item.transform.localRotation = state.placedRot;
            item.transform.localScale = Vector3.one * state.scale;
            if (batcher != null)
            {
                batcher.Register(item);
            }
            return true;
        }

        /// <summary>
        /// A part is kept as it is locally when this player holds it, unless it belongs to the
        /// lease given as forceToken. Example: holding panel/1 under lease a and panel/2 under
        /// lease b, ApplyRemote with forceToken b overwrites panel/2 from the shared state and
        /// keeps panel/1.
        /// </summary>
        private bool Preserve(string resource, string forceToken)
        {
            return Own(resource) && !current.Parts.Any(p => p.Resource == resource && p.Token == forceToken && forceToken != null);
        }

        /// <summary>
        /// Copies the shared state into the local dress part by part, leaving alone anything
        /// Preserve keeps. Without a token it runs only when the shared revision differs from the
        /// one last applied; a token forces it. The revision is recorded only at the end, so an
        /// exception leaves the next Tick to retry.
        /// </summary>
        private void ApplyRemote(string forceToken = null)
        {
            if (forceToken == null && appliedRevision == current.Revision)
            {
                return;
            }
            Dress model = SingletonBehaviour<GameManager>.Instance.activeDress;
            if (model == null)
            {
                return;
            }
            // The shared payload is decoded twice: as game state to load into the dress, and as
            // wire form to compare with the local dress, which is captured in wire form too.
            DressState restored = DressCodec.Restore(current.Payload);
            WireDress remote = DressWire.Decode(current.Payload);
            WireDress local = DressWire.Decode(DressCodec.Capture(model.state));
            Bypass = true;
            try
            {
                bool cutoutsChanged = false;
                bool placementChanged = false;
                for (int index = 0; index < model.PanelPieces.Count; index++)
                {
                    if (Preserve("panel/" + index, forceToken))
                    {
                        continue;
                    }
                    PatternPanel panel = model.PanelPieces[index];
                    var before = local.Panels[index];
                    var after = remote.Panels[index];
                    // Panels whose wire forms match keep their loaded state; only their transforms
                    // are reset from the layout below.
                    if (!Equal(before, after))
                    {
                        // A change in cut, cutout, fabric, position or rotation marks the cutting
                        // room cutouts for rebuilding.
                        if (before.Cut != after.Cut || before.CutoutActive != after.CutoutActive || before.Fabric != after.Fabric
                            || !Equal(before.Position, after.Position) || !Equal(before.Rotation, after.Rotation))
                        {
                            cutoutsChanged = true;
                        }
                        model.state.panelStates[index] = restored.panelStates[index];
                        model.LoadPanelState(panel, restored.panelStates[index]);
                        if (panel.state.hasBeenCut)
                        {
                            panel.CutOutWithMaterial();
                        }
                        GameObject inventoryButton = panel.InventoryButton == null ? null : panel.InventoryButton.gameObject;
                        // A panel now on the mannequin shows its mannequin form and hides its
                        // inventory button. One that came off the mannequin goes back to its 2D
                        // form unless the rotation knob is being dragged.
                        if (panel.state.placedOnMannequin)
                        {
                            panel.ShowRepresentationMannequin(false);
                            if (inventoryButton != null)
                            {
                                inventoryButton.SetActive(false);
                            }
                        }
                        else if (before.Placed)
                        {
                            if (!SingletonBehaviour<PatternRotationKnob>.HasInstance || !SingletonBehaviour<PatternRotationKnob>.Instance.IsDragging)
                            {
                                panel.ShowRepresentation2D(-1);
                            }
                        }
                        if (before.Placed != panel.state.placedOnMannequin)
                        {
                            placementChanged = true;
                        }
                    }

                    // Every panel not kept locally takes its position and rotation from the shared
                    // layout. In the cutting scene it also takes its visibility, and the inventory
                    // button is shown only when a visible panel becomes hidden.
                    PanelLayout layout = current.Layout[index];
                    panel.WorldObj.transform.SetPositionAndRotation(
                        new Vector3(layout.Position.X, layout.Position.Y, layout.Position.Z),
                        new Quaternion(layout.Rotation.X, layout.Rotation.Y, layout.Rotation.Z, layout.Rotation.W));
                    if (SingletonBehaviour<GameManager>.Instance.CurrentScene == GameManager.Scene.Cutting)
                    {
                        bool wasVisible = panel.WorldObj.activeSelf;
                        panel.WorldObj.SetActive(layout.Visible);
                        GameObject button = panel.InventoryButton == null ? null : panel.InventoryButton.gameObject;
                        if (button != null && layout.Visible)
                        {
                            button.SetActive(false);
                        }
                        else if (button != null && wasVisible)
                        {
                            panel.lastPlacedOn = null;
                            button.SetActive(true);
                        }
                    }
                    // In any scene, the inventory button of a panel that is not selected follows
                    // the layout: hidden for a visible panel, shown for a hidden panel that is not
                    // on the mannequin.
                    bool selected = SingletonBehaviour<SharedPanelInteractor>.HasInstance && SingletonBehaviour<SharedPanelInteractor>.Instance.SelectedPanel == panel;
                    GameObject shownButton = panel.InventoryButton == null || selected ? null : panel.InventoryButton.gameObject;
                    if (shownButton != null && layout.Visible && shownButton.activeSelf)
                    {
                        shownButton.SetActive(false);
                    }
                    else if (shownButton != null && !layout.Visible && !panel.state.placedOnMannequin && !shownButton.activeSelf)
                    {
                        panel.lastPlacedOn = null;
                        shownButton.SetActive(true);
                    }
                }
                if (cutoutsChanged)
                {
                    cutoutsDirty = true;
                }
                // A panel put on or taken off the mannequin refreshes the sew buttons and scores.
                if (placementChanged && SingletonBehaviour<GameManager>.Instance.CurrentScene == GameManager.Scene.Mannequin && SingletonBehaviour<MannequinScene>.HasInstance)
                {
                    AccessTools.Method(typeof(MannequinScene), "UpdateSewButtons").Invoke(SingletonBehaviour<MannequinScene>.Instance, new object[] { false });
                    AccessTools.Method(typeof(MannequinScene), "UpdateScores").Invoke(SingletonBehaviour<MannequinScene>.Instance, null);
                }

                // Only the stitched flag and accuracy of each seam are copied.
                for (int index = 0; index < model.panelJoins.Count; index++)
                {
                    if (!Preserve("seam/" + index, forceToken))
                    {
                        model.state.joinStates[index].hasBeenStitched = restored.joinStates[index].hasBeenStitched;
                        model.state.joinStates[index].accuracy = restored.joinStates[index].accuracy;
                    }
                }

                // Accessories are reconciled by their longest matching prefix. With equal counts,
                // differing entries are updated in place unless held as accessory/N, stopping at
                // the first that cannot be updated; otherwise the equal prefix is measured. Items
                // past the prefix are destroyed and the shared ones are recreated. Example: local
                // 3 and remote 4 accessories sharing the first 2 leave same at 2, destroy the
                // third local item, and create shared items 3 and 4.
                if (!Preserve("decor", forceToken))
                {
                    int same = 0;
                    if (local.Accessories.Count == remote.Accessories.Count)
                    {
                        while (same < local.Accessories.Count)
                        {
                            if (!Equal(local.Accessories[same], remote.Accessories[same])
                                && !Preserve("accessory/" + same, forceToken)
                                && !UpdateAccessory(model, same, restored.accessoryStates[same]))
                            {
                                break;
                            }
                            same++;
                        }
                    }
                    while (same < local.Accessories.Count && same < remote.Accessories.Count && Equal(local.Accessories[same], remote.Accessories[same]))
                    {
                        same++;
                    }
                    if (same < local.Accessories.Count || same < remote.Accessories.Count)
                    {
                        List<AccessoryItemState> states = model.state.accessoryStates;
                        AccessoryItem[] stale = model.AccessoryItems
                            .Where(item =>
                            {
                                int position = states.IndexOf(item.state);
                                return position < 0 || position >= same;
                            })
                            .ToArray();
                        foreach (AccessoryItem item in stale)
                        {
                            model.RemoveAccessory(item);
                            UnityEngine.Object.Destroy(item.gameObject);
                        }
                        // If removing the stale items did not leave exactly same states, every
                        // item is removed and all shared accessories are recreated from index 0.
                        if (states.Count != same)
                        {
                            same = 0;
                            foreach (AccessoryItem item in model.AccessoryItems.ToArray())
                            {
                                model.RemoveAccessory(item);
                                UnityEngine.Object.Destroy(item.gameObject);
                            }
                        }
                        // Each recreated item gets the shared position, rotation and scale
                        // relative to the mannequin, is initialised with its state, and is added
                        // to the dress.
                        for (int index = same; index < restored.accessoryStates.Count; index++)
                        {
                            AccessoryItemState state = restored.accessoryStates[index];
                            AccessoryItem item = UnityEngine.Object.Instantiate(state.definition.prefab);
                            item.transform.SetParent(SingletonBehaviour<MannequinScene>.Instance.mannequin.transform, false);
                            item.transform.localPosition = state.placedPos;
                            item.transform.localRotation = state.placedRot;
                            item.transform.localScale = Vector3.one * state.scale;
                            item.Init(state, model);
                            model.AddAccessory(item);
                        }
                    }
                }

                // Of the fit part, only the mannequin colour is applied, and only when the shared
                // GUID names a display colour.
                if (!Preserve("fit", forceToken) && local.MannequinColor != remote.MannequinColor)
                {
                    var color = ScriptableEnum.GetValueFromGUID(remote.MannequinColor) as MannequinDisplayColor;
                    if (color != null)
                    {
                        model.SetMannequinDisplayColor(color);
                    }
                }

                // The table fabric is rebuilt only when the shared fabric or length differs from
                // the cached piece. In a campaign, the shop's own roll of that fabric is shown.
                // Outside one, a piece of the shared length is created and added to the owned
                // pieces, replacing the previous one. A missing fabric or roll throws and aborts
                // the apply.
                if (!Preserve("table", forceToken))
                {
                    if (current.Table.Fabric == null)
                    {
                        sharedFabric = null;
                        AccessTools.Field(typeof(CuttingRoom), "_displayedFabricPiece").SetValue(SingletonBehaviour<CuttingRoom>.Instance, null);
                    }
                    else if (sharedFabric == null
                        || sharedFabric.fabric.GUID.ToLowerInvariant() != current.Table.Fabric
                        || sharedFabric.length != current.Table.Length)
                    {
                        var fabric = ScriptableEnum.GetValueFromGUID(current.Table.Fabric) as Fabric;
                        if (fabric == null)
                        {
                            throw new InvalidDataException("Shared fabric is unavailable");
                        }
                        if (plugin.Campaign != null && plugin.Campaign.Active)
                        {
                            sharedFabric = PlayerProgress.Current.ownedFabricPieces.Find(p => p.fabric == fabric);
                            if (sharedFabric == null)
                            {
                                throw new InvalidDataException("The shared shop does not own this roll");
                            }
                        }
                        else
                        {
                            if (sharedFabric != null)
                            {
                                PlayerProgress.Current.ownedFabricPieces.Remove(sharedFabric);
                            }
                            sharedFabric = new FabricPiece { fabric = fabric, length = current.Table.Length };
                            PlayerProgress.Current.ownedFabricPieces.Add(sharedFabric);
                        }
                        AccessTools.Field(typeof(CuttingRoom), "_displayedFabricPiece").SetValue(SingletonBehaviour<CuttingRoom>.Instance, sharedFabric);
                        AccessTools.Method(typeof(CuttingRoom), "UpdateDisplayedFabric").Invoke(SingletonBehaviour<CuttingRoom>.Instance, null);
                        cutoutsDirty = true;
                    }
                }

                // The finished flag follows the shared garment only in a campaign; otherwise it
                // stays false.
                model.state.finished = plugin.Campaign != null && plugin.Campaign.Active ? remote.Finished : false;
                SingletonBehaviour<GameManager>.Instance.CheckDressCompletion();
                appliedRevision = current.Revision;
            }
            finally
            {
                Bypass = false;
            }
        }

        /// <summary>
        /// Looks for unstitched seams that join two panels visible on the mannequin, are not held
        /// by the partner, and have a sew button that is missing, destroyed, or inactive after its
        /// animation. Each is written as index[reason panel-panel], where a panel shows its index
        /// plus p if placed, o if its mannequin object is active, and v if visible. A report is
        /// logged only when it differs from the last one.
        /// </summary>
        private void LogMissingSewButtons()
        {
            // The next check is scheduled first, so the early returns below also wait three
            // seconds.
            sewCheckAt = Time.realtimeSinceStartup + 3f;
            Dress model = SingletonBehaviour<GameManager>.Instance.activeDress;
            if (model == null)
            {
                return;
            }
            var buttons = (IDictionary)AccessTools.Field(typeof(MannequinScene), "_joinUI").GetValue(SingletonBehaviour<MannequinScene>.Instance);
            Func<PatternPanel, string> shown = p =>
            {
                if (p == null)
                {
                    return "none";
                }
                return model.PanelPieces.IndexOf(p)
                    + (p.state.placedOnMannequin ? "p" : "")
                    + (p.MannequinObj != null && p.MannequinObj.activeSelf ? "o" : "")
                    + (p.VisibleOnMannequin ? "v" : "");
            };
            Func<PanelJoin, string> button = j =>
            {
                if (!buttons.Contains(j))
                {
                    return "none";
                }
                object entry = buttons[j];
                var sewButton = AccessTools.Field(entry.GetType(), "button").GetValue(entry) as SewButton;
                if (sewButton == null)
                {
                    return "gone";
                }
                bool animationDone = (bool)AccessTools.Field(entry.GetType(), "animationDone").GetValue(entry);
                // null means the button is fine: still animating, or active in the hierarchy.
                if (!animationDone || sewButton.gameObject.activeInHierarchy)
                {
                    return null;
                }
                return "inactive";
            };
            PatternPanel selected = SingletonBehaviour<SharedPanelInteractor>.HasInstance ? SingletonBehaviour<SharedPanelInteractor>.Instance.SelectedPanel : null;
            bool onAccessories = SingletonBehaviour<SidebarInventory>.HasInstance && SingletonBehaviour<SidebarInventory>.Instance.CurrentTab == SidebarInventory.Tab.Accessories;
            if (Profile.Busy || selected != null || onAccessories)
            {
                return;
            }
            string[] missing = model.panelJoins
                .Where(j => !j.state.hasBeenStitched
                    && j.panel != null
                    && j.connectedPanel != null
                    && j.panel.VisibleOnMannequin
                    && j.connectedPanel.VisibleOnMannequin
                    && !PartnerHolds("seam/" + model.panelJoins.IndexOf(j))
                    && button(j) != null)
                .Select(j => model.panelJoins.IndexOf(j) + "[" + button(j) + " " + shown(j.panel) + "-" + shown(j.connectedPanel) + "]")
                .ToArray();
            string report = missing.Length == 0
                ? null
                : "Seams without a sew button: " + string.Join(" ", missing) + " buttons=" + buttons.Count + " revision=" + current.Revision;
            if (report != null && report != sewReport)
            {
                plugin.LogInfo(report);
            }
            sewReport = report;
        }

        /// <summary>
        /// IMGUI panel. When a campaign is available, only the error is shown. Otherwise buttons
        /// start, recover or join the shared dress, toggle the decorations lock, and leave. They
        /// are disabled while disconnected, transitioning or with requests pending, except leaving,
        /// which only a transition disables. Each held lease is listed with its owner.
        /// </summary>
        public void Draw()
        {
            bool campaign = plugin.Campaign != null && plugin.Campaign.Available;
            if (!campaign)
            {
                GUILayout.Label("Shared workbench");
            }
            if (Error != null)
            {
                GUILayout.Label(Error, new GUIStyle(GUI.skin.label) { wordWrap = true });
            }
            GUI.enabled = Connected && !transitioning && pending == 0;
            if (campaign)
            {
                GUI.enabled = true;
                return;
            }
            if (current == null && GUILayout.Button("Work together on my dress"))
            {
                Create();
            }
            if (current == null && File.Exists(RecoveryPath) && GUILayout.Button("Recover shared dress"))
            {
                Recover();
            }
            if (current != null && !Profile.Active && GUILayout.Button("Join shared dress"))
            {
                Join();
            }
            if (Joined && current != null)
            {
                if (!Own("decor") && GUILayout.Button("Edit decorations"))
                {
                    Begin("decorating", new[] { "decor" }, null, () => { });
                }
                else if (Own("decor") && GUILayout.Button("Done decorating"))
                {
                    // Done decorating ends both the button's lock and the Accessories tab lock,
                    // whichever holds decor.
                    End("decorating");
                    End("decorating-tab");
                }
                GUI.enabled = !transitioning;
                if (GUILayout.Button("Return to my own shop"))
                {
                    Leave();
                }
                foreach (IGrouping<string, PartLease> lease in current.Parts.Where(p => p.Owner != null).GroupBy(p => p.Token))
                {
                    GUILayout.Label((lease.First().Owner == player ? "You: " : "Partner: ") + Describe(lease.Select(p => p.Resource).ToArray()));
                }
            }
            GUI.enabled = true;
        }

        internal void ResetSession()
        {
            // Forgets the shared garment, player and jobs without sending unlocks, and forces the
            // next apply.
            current = null;
            player = null;
            jobs.Clear();
            appliedRevision = -1L;
            Error = null;
        }

        internal void ResetCampaignCache()
        {
            // Drops the cached table fabric and the jobs, so the next apply rebuilds the table.
            sharedFabric = null;
            appliedRevision = -1L;
            jobs.Clear();
        }

        internal void SyncCampaignDress()
        {
            // Applies the shared garment at once, whatever revision was last applied.
            appliedRevision = -1L;
            if (current != null)
            {
                ApplyRemote(null);
            }
        }

        /// <summary>
        /// Names a lease for the lease list, checking in order: decor, an accessory numbered from
        /// 1, fit, then a panel. A panel is named after its garment component and 1-based index,
        /// prefixed by Seams on, Cutting or Arranging. A lease with none of these counts as
        /// choosing table fabric. Example: panel/0 with table gives Cutting, the component's name,
        /// and piece 1.
        /// </summary>
        private string Describe(string[] resources)
        {
            if (Framework.CollectionExtensions.Contains(resources, "decor"))
            {
                return "Decorations";
            }
            string accessory = resources.FirstOrDefault(r => r.StartsWith("accessory/", StringComparison.Ordinal));
            if (accessory != null)
            {
                return "Adjusting accessory " + (int.Parse(accessory.Substring(10)) + 1);
            }
            if (Framework.CollectionExtensions.Contains(resources, "fit"))
            {
                return "Mannequin colour";
            }
            string panelResource = resources.FirstOrDefault(r => r.StartsWith("panel/", StringComparison.Ordinal));
            if (panelResource == null)
            {
                return "Choosing table fabric";
            }
            int index = int.Parse(panelResource.Substring(6));
            PatternPanel panel = SingletonBehaviour<GameManager>.Instance.activeDress.PanelPieces[index];
            string name = (string)AccessTools.Field(typeof(GarmentComponent), "prettyName").GetValue(panel.garmentComponent) + " piece " + (index + 1);
            string action = resources.Any(r => r.StartsWith("seam/", StringComparison.Ordinal))
                ? "Seams on "
                : Framework.CollectionExtensions.Contains(resources, "table") ? "Cutting " : "Arranging ";
            return action + name;
        }

        /// <summary>
        /// A queued message with its callback and the generation it was sent under.
        /// </summary>
        internal sealed class Request
        {
            public Message Message;
            /// <summary>
            /// May be null; Tick then only lowers pending.
            /// </summary>
            public Action<Reply> Done;
            public int Generation;
        }

        /// <summary>
        /// A request paired with the reply it got, waiting for Tick.
        /// </summary>
        private sealed class Result
        {
            public Request Request;
            public Reply Reply;
        }

        /// <summary>
        /// State of one held lock while its action runs and its edits are published.
        /// </summary>
        internal sealed class Job
        {
            public string Kind;
            public string Token;
            /// <summary>
            /// Signature of the last accepted edit; an unfinished job does not resend an unchanged
            /// edit.
            /// </summary>
            public string LastSent;
            public bool Finished;
            public bool Sending;
            /// <summary>
            /// Frame count when the lock was granted.
            /// </summary>
            public int Started;
            /// <summary>
            /// Consecutive Ticks during which the discarded length stayed the same.
            /// </summary>
            public int Stable;
            public PatternPanel Panel;
            /// <summary>
            /// Starts at -1, so the first sampled length counts as a change.
            /// </summary>
            public float Length = -1f;
            /// <summary>
            /// Real time when the job object was created, used for the cutting and returning
            /// timeouts.
            /// </summary>
            public float StartedAt = Time.realtimeSinceStartup;
        }
    }
}
