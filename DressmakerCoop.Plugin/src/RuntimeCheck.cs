/*
 * Runs an end-to-end co-op check inside the live game when the role variable is "host" or "client"
 * and a test root is set. Install sends the game's file-path lookups into a per-role sandbox under
 * that root, skips SteamManager's Awake, Update and OnApplicationQuit unless a Steam variable is
 * "1", always skips achievement evaluation, and keeps the first exception Unity logs. Run steps
 * Body frame by frame and turns any thrown exception, or that kept one, into a "failed" JSON
 * report and exit code 1. Body and SharedBody lead two processes through partner preview, live
 * updates and shared workbench stages, meeting at marker files in the root and recording each
 * passed Require.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Framework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DressmakerCoop.Plugin {
    /// <summary>
    /// All state here is static and per process: one role, one sandbox root and one list of passed
    /// checks, shared by Install, the Harmony prefixes and the coroutines.
    /// </summary>
    internal static class RuntimeCheck {
        /// <summary>
        /// root is the full path of the shared directory both processes read and write; nativeRoot
        /// is the game's own persistent data folder, whose prefix RedirectPath strips;
        /// nativeException keeps only the first exception message and stack trace Unity logs, which
        /// Run turns into a failure on its next step.
        /// </summary>
        static string root, nativeRoot, nativeException;
        /// <summary>
        /// Messages of the Require calls that passed, in order. The same list object goes into
        /// every report, so a failed report shows how far the run got, and the passed report's list
        /// keeps growing until it is written.
        /// </summary>
        static readonly List<string> checks = new List<string>();
        /// <summary>
        /// Read from the environment on every access, so it is null when the variable is unset.
        /// Role also names the sandbox folder, fixtures and marker files, for example "host-saves"
        /// and "client-fixture.json".
        /// </summary>
        public static string Role { get { return Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_ROLE"); } }
        /// <summary>
        /// Both conditions are needed: Install calls Path.GetFullPath on the root variable without
        /// its own check and builds every path from Role, so it relies on this holding.
        /// </summary>
        public static bool Enabled { get { return (Role=="host" || Role=="client") && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_ROOT")); } }

        /// <summary>
        /// Must run before Run: it sets root and nativeRoot, which RedirectPath, Write and every
        /// marker path use, and starts the exception capture that Run checks.
        /// </summary>
        public static void Install(CoopPlugin plugin, Harmony patches) {
            root = Path.GetFullPath(Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_ROOT"));
            nativeRoot = Path.GetFullPath(Application.persistentDataPath);
            // Only exceptions count, and only the first is kept, so the failure report names the
            // first native error rather than whichever came last. Errors and warnings the game
            // logs do not fail the run.
            Application.logMessageReceived += delegate(string message, string trace, LogType type) {
                if (type == LogType.Exception && nativeException == null) nativeException = message+Environment.NewLine+trace;
            };
            // The sandbox must exist before RedirectPath hands out paths inside it, for example
            // root/host-saves for the host.
            Directory.CreateDirectory(Path.Combine(root, Role+"-saves"));
            // RedirectPath returns false, so Harmony skips the original GetAbsolutePath and
            // callers get only the sandboxed path written to __result.
            patches.Patch(AccessTools.Method(typeof(FileSystem), "GetAbsolutePath"), prefix: new HarmonyMethod(typeof(RuntimeCheck), "RedirectPath"));
            // With the variable unset or anything but "1", SteamManager's Awake, Update and
            // OnApplicationQuit are all skipped through the same always-false prefix; "1" leaves
            // them in place.
            if (Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_STEAM") != "1")
                foreach (string method in new[] { "Awake", "Update", "OnApplicationQuit" })
                    patches.Patch(AccessTools.Method(typeof(SteamManager), method), prefix: new HarmonyMethod(typeof(RuntimeCheck), "Skip"));
            // Achievement evaluation is skipped in both cases, whatever the Steam variable says.
            patches.Patch(AccessTools.Method(typeof(SteamAchievements), "EvaluateAll"), prefix: new HarmonyMethod(typeof(RuntimeCheck), "Skip"));
            // Crafting patches go on only when NativeCrafting reports itself enabled.
            if (NativeCrafting.Enabled) NativeCrafting.Install(patches);
        }

        /// <summary>
        /// A Harmony prefix returning false skips the patched method; this one body serves every
        /// method patched with it because it takes no arguments.
        /// </summary>
        static bool Skip() { return false; }
        /// <summary>
        /// Maps any game path into root/&lt;role&gt;-saves. With nativeRoot /data and sandbox
        /// /t/host-saves: "player.json" becomes /t/host-saves/player.json; "/data/saves/a.json"
        /// loses the /data prefix and becomes /t/host-saves/saves/a.json; "/elsewhere/b.json" keeps
        /// only its file name, /t/host-saves/b.json; a path already under the sandbox is returned
        /// as is. Null is treated as empty, which resolves to the sandbox folder itself; that has
        /// no trailing separator and so fails the escape check below.
        /// </summary>
        static bool RedirectPath(string __0, ref string __result) {
            string sandbox = Path.Combine(root, Role+"-saves");
            string relative = __0 ?? "";
            if (Path.IsPathRooted(relative)) {
                relative = Path.GetFullPath(relative);
                // Appending the separator stops a sibling folder such as /t/host-saves2 from
                // counting as inside the sandbox; the comparison ignores case.
                if (relative.StartsWith(sandbox + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                    __result = relative;
                    return false;
                }
                // Substring skips the native root and the one separator after it; a rooted path
                // outside both folders keeps only its last segment.
                relative = relative.StartsWith(nativeRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    ? relative.Substring(nativeRoot.Length+1) : Path.GetFileName(relative);
            }
            // GetFullPath resolves any ".." segments first, so a relative input such as
            // "../x.json" lands outside the sandbox and is caught by the check below.
            __result = Path.GetFullPath(Path.Combine(sandbox, relative));
            if (!__result.StartsWith(sandbox + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Test path escaped sandbox");
            return false;
        }
        /// <summary>
        /// Throws with the check's message when it fails, so that message becomes the failure
        /// report's error; only passing checks reach the list. The campaign runner also receives
        /// this method as its check callback.
        /// </summary>
        static void Require(bool condition, string message) {
            if (!condition) throw new InvalidOperationException(message);
            checks.Add(message);
        }
        /// <summary>
        /// Wraps Body because C# does not allow yield return inside a try block that has a catch
        /// clause: each MoveNext runs in its own try, and only the yielded value is passed out
        /// afterwards. A native exception logged since the last step is raised before Body is
        /// advanced, so the failure lands on the first step after Unity logs it.
        /// </summary>
        public static IEnumerator Run(CoopPlugin plugin) {
            IEnumerator body = Body(plugin);
            while (true) {
                bool more = false;
                object current = null;
                Exception failure = null;
                try {
                    if (nativeException != null) throw new InvalidOperationException("Native game exception: "+nativeException);
                    more = body.MoveNext();
                    if (more) current = body.Current;
                } catch (Exception ex) { failure = ex; }
                // On failure the report is written first, then the COOP_RUNTIME_FAILED line is
                // logged and the process quits with code 1; yield break ends the stepping so
                // nothing more of Body runs.
                if (failure != null) {
                    Write(new Report { Status = "failed", Role = Role, Error = failure.ToString(), Checks = checks });
                    Debug.LogError("COOP_RUNTIME_FAILED "+failure);
                    Application.Quit(1);
                    yield break;
                }
                // Body finishing normally ends Run too; Body itself quits the application on
                // success.
                if (!more) yield break;
                // Whatever Body yields, such as null or a WaitForSecondsRealtime, is handed on
                // unchanged so the scheduler running Run waits on it.
                yield return current;
            }
        }
        /// <summary>
        /// Stages for the partner preview: settle the scene, check the native codec on this role's
        /// fixture, build a local dress from it, wait for the peer's dress to arrive as a preview,
        /// then follow one live edit. After that it runs SharedBody and the campaign, writes the
        /// passed report and quits once the peer's report exists. Every wait is bounded by Timeout,
        /// which throws into Run.
        /// </summary>
        static IEnumerator Body(CoopPlugin plugin) {
            yield return null;
            // Adds a virtual mouse or keyboard only when none exists, so code reading
            // Mouse.current or Keyboard.current finds a device even with no hardware attached.
            if (Mouse.current == null) InputSystem.AddDevice<Mouse>();
            if (Keyboard.current == null) InputSystem.AddDevice<Keyboard>();
            SceneManager.LoadScene("PatternCutting");
            // One 90-second budget in real time, unaffected by the game's time scale, covers every
            // wait in Body up to the final one; SharedBody keeps its own.
            float deadline = Time.realtimeSinceStartup + 90;
            // Both singletons must exist before any dress work: GameManager supplies the dress
            // prefab and active dress, and SharedBody reads private fields from MannequinScene.
            while (!Framework.SingletonBehaviour<GameManager>.HasInstance || !Framework.SingletonBehaviour<MannequinScene>.HasInstance) {
                Timeout(deadline);
                yield return null;
            }
            // Twenty more frames give the loaded scene time to settle before the dress is
            // replaced.
            for (var frame = 0; frame < 20; frame++) yield return null;
            // Story-only runs skip the dress and workbench stages entirely: the campaign gets
            // Require as its check callback, and the passed report carries only the role and the
            // check list.
            if (Environment.GetEnvironmentVariable("DRESSMAKER_COOP_STORY_ONLY") == "1") {
                var story = CampaignRuntime.Run(plugin, Require);
                while (story.MoveNext()) yield return story.Current;
                Write(new Report { Status = "passed", Role = Role, Checks = checks });
                Application.Quit();
                yield break;
            }
            // Begin and End bracket one deserialization; finally ends it even when the fixture
            // file is missing or malformed, and the exception still reaches Run.
            var serializer = new JSONDeserializer(); serializer.BeginDeserialization();
            DressState state;
            try { state = serializer.Deserialize<DressState>(new JSONObject(File.ReadAllText(Path.Combine(root, Role+"-fixture.json")))); }
            finally { serializer.EndDeserialization(); }
            // The captured string is the codec's full text for the fixture; restoring and
            // recapturing must reproduce it exactly before the text is used to compare states
            // between the two processes.
            string baseline = DressCodec.Capture(state);
            Require(DressCodec.Capture(DressCodec.Restore(baseline)) == baseline, "Native dress codec round trip preserves all fields");
            GameManager manager = Framework.SingletonBehaviour<GameManager>.Instance;
            // The existing dress is cleared before the fixture dress is instantiated and made
            // active, so activeDress holds exactly the object named source, which later checks
            // compare by reference.
            manager.ClearDress();
            Dress source = Object.Instantiate(manager.dressPrefab);
            manager.activeDress = source;
            source.Initialize(state, false, null);
            // The dress loader is stepped inline, forwarding its yields, so the panel and
            // accessory counts below see the finished build.
            var load = source.LoadDresStateAsync();
            while (load.MoveNext()) yield return load.Current;
            Require(source.PanelPieces.Count == state.panelStates.Count, "Source dress panel meshes constructed");
            Require(source.AccessoryItems.Count == state.accessoryStates.Count, "Source dress accessories constructed");

            // Waits for the plugin to hold the peer's payload, then opens the preview and waits
            // until the preview has applied that exact payload, not an older one.
            while (plugin.PartnerPayload == null) { Timeout(deadline); yield return null; }
            plugin.ViewPartner();
            while (plugin.Preview.Applied == null || plugin.Preview.Applied != plugin.PartnerPayload) { Timeout(deadline); yield return null; }
            string firstBroadcast = plugin.Preview.Applied;
            string peer = Role == "host" ? "client" : "host";
            // The peer's fixture is read from the shared root to work out what the peer should
            // have sent; both processes must see the same root folder.
            var peerSerializer = new JSONDeserializer(); peerSerializer.BeginDeserialization();
            DressState peerState;
            try { peerState = peerSerializer.Deserialize<DressState>(new JSONObject(File.ReadAllText(Path.Combine(root, peer+"-fixture.json")))); }
            finally { peerSerializer.EndDeserialization(); }
            // Exact string equality on the codec text: any field lost or changed in transit fails
            // this.
            Require(firstBroadcast == DressCodec.Capture(peerState), "Received initial state matches the other process's actual saved dress");
            // The preview gets its own model; the local dress must be untouched both as an object
            // and as activeDress.
            Require(plugin.Preview.Model != source, "Partner model is separate from local working dress");
            Require(ReferenceEquals(manager.activeDress, source), "Receiving preview preserves local working dress reference");
            // Marker-file barrier used throughout: write Role-stage.done, then wait for the peer's
            // file of the same stage, so neither process starts the next stage before the other
            // has finished this one.
            File.WriteAllText(Path.Combine(root, Role+"-initial.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-initial.done"))) { Timeout(deadline); yield return null; }

            // The peer runs this same code on its own fixture and makes these three edits too:
            // bust +0.01, first panel grain quality -0.5, first accessory scale +0.05. Applying
            // them here to state gives this side's expected local text, and applying them again to
            // peerState below gives the expected incoming text.
            state.measurements.bust += .01f;
            state.panelStates[0].grainQuality -= .5f;
            // Guarded by count on both sides in the same way, so a fixture with no accessories
            // still yields matching expectations.
            if (state.accessoryStates.Count > 0) state.accessoryStates[0].scale += .05f;
            string localAfterEdit = DressCodec.Capture(state);
            // Waits until the preview has moved past the first broadcast and has caught up with
            // the latest payload the plugin holds.
            while (plugin.Preview.Applied == firstBroadcast || plugin.Preview.Applied != plugin.PartnerPayload) { Timeout(deadline); yield return null; }
            Require(plugin.Preview.Applied != firstBroadcast, "Second live update rebuilt partner dress");
            peerState.measurements.bust += .01f;
            peerState.panelStates[0].grainQuality -= .5f;
            if (peerState.accessoryStates.Count > 0) peerState.accessoryStates[0].scale += .05f;
            // Compares the incoming text against the peer's fixture with the same three edits, so
            // measurements, panel quality and accessory scale must all match exactly.
            Require(plugin.Preview.Applied == DressCodec.Capture(peerState), "Received live update exactly matches peer measurements, panel quality and accessory scale");
            // The local dress must still be the same object and hold only this process's own
            // edits, showing the peer's update went to the preview alone.
            Require(ReferenceEquals(manager.activeDress, source) && DressCodec.Capture(source.state) == localAfterEdit, "Remote updates do not echo into or overwrite local dress");
            File.WriteAllText(Path.Combine(root, Role+"-live-update.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-live-update.done"))) { Timeout(deadline); yield return null; }

            // Sums vertex counts over the preview's panel meshes on the mannequin; panels without
            // a MeshFilter or mesh add nothing, so a total above zero means at least one panel has
            // real geometry.
            Dress partnerDress = plugin.Preview.Model;
            int partnerVertices = 0;
            foreach (PatternPanel piece in partnerDress.PanelPieces) {
                MeshFilter mesh = piece.MannequinObj.GetComponent<MeshFilter>();
                if (mesh != null && mesh.sharedMesh != null) partnerVertices += mesh.sharedMesh.vertexCount;
            }
            Require(partnerVertices > 0, "Received dress contains nonempty rendered panel meshes");
            // Twenty frames pass before the screenshot so the received dress has been drawn.
            for (var frame = 0; frame < 20; frame++) yield return null;
            SaveImage(manager.mainCamera, Path.Combine(root, Role+"-partner.png"));
            // The report is built now, while the preview is still active, so panels, seams,
            // accessories and the hash describe the received dress. It is written only after
            // SharedBody and the campaign pass; its Checks field is the live list, so their
            // messages are in the file too.
            var report = new Report {
                Status = "passed", Role = Role, Panels = partnerDress.PanelPieces.Count,
                Seams = partnerDress.panelJoins.Count, Accessories = partnerDress.AccessoryItems.Count,
                ReceivedSha256 = Hash(plugin.Preview.Applied), Checks = checks,
            };
            // Leaving the preview must hand back the local working dress unchanged as activeDress.
            plugin.Preview.Exit(true);
            Require(ReferenceEquals(manager.activeDress, source), "Leaving partner preview retains local work");
            // Both nested coroutines are stepped inline; any exception in them propagates through
            // Body to Run.
            var shared = SharedBody(plugin);
            while (shared.MoveNext()) yield return shared.Current;
            var campaign = CampaignRuntime.Run(plugin, Require);
            while (campaign.MoveNext()) yield return campaign.Current;
            // Writing the report is also the final signal to the peer, which waits for this file
            // before quitting.
            Write(report);
            // Each process waits for the peer's report file, so neither quits while the other
            // still needs it for marker exchange. The wait has its own 90 seconds, since the
            // stages before it may have used up the deadline set at scene load.
            deadline = Time.realtimeSinceStartup + 90;
            while (!File.Exists(Path.Combine(root, peer+"-report.json"))) { Timeout(deadline); yield return null; }
            Debug.Log("COOP_RUNTIME_PASSED "+Role);
            Application.Quit(0);
        }

        /// <summary>
        /// Widens a sewing resource list with the panels each seam joins. Each entry is read as a
        /// five-character prefix and an index, such as "seam/3"; if topology entry 3 joins panels 1
        /// and 4, ["seam/3"] becomes ["seam/3","panel/1","panel/4"]. Distinct drops a panel two
        /// seams share, so comparing expanded lists finds seams that touch no common panel.
        /// </summary>
        static string[] Expanded(Workbench work, string[] seams) {
            return seams.Concat(seams.SelectMany(s => { var t=work.Current.Topology[int.Parse(s.Substring(5))]; return new[]{"panel/"+t.A,"panel/"+t.B}; })).Distinct().ToArray();
        }

        // One complete collaborative work session, every stage driven at the
        // same granularity as a player: who asks for what, and when the result
        // must be visible where.
        static IEnumerator SharedBody(CoopPlugin plugin) {
            Debug.Log("COOP_TEST_STAGE shared workbench");
            Workbench work = plugin.Work;
            GameManager manager = Framework.SingletonBehaviour<GameManager>.Instance;
            // SharedBody has its own 100-second real-time budget, shared by every stage below
            // rather than reset per stage; inner waits that end in a Require use separate 20 or 30
            // second limits instead.
            float deadline = Time.realtimeSinceStartup+100;
            // Only the host creates the shared workbench; the client waits for it to appear.
            if (Role == "host") {
                // Start from one unsewn dress, or the peers build different sewing lists.
                foreach (PanelJoinState s in manager.activeDress.state.joinStates) s.hasBeenStitched = false;
                foreach (PanelState s in manager.activeDress.state.panelStates) s.hasBeenStitched = false;
                manager.activeDress.state.sewingComplete = false;
                manager.activeDress.state.finished = false;
                work.Create();
            }
            while (work.Current == null) { Timeout(deadline); yield return null; }
            // Taken before Join so the end of the run can check that joining swapped in another
            // player profile and leaving put this one back.
            PlayerProgress ownPlayer = PlayerProgress.Current;
            // Dress text before Join, compared with the restored dress after Leave.
            string initialPayload = DressCodec.Capture(manager.activeDress.state);
            // Resolved through GetAbsolutePath, so this is the sandboxed personal profile file;
            // its bytes are kept to show later that a forced save during shared editing left it
            // unchanged.
            string profilePath = FileSystem.GetAbsolutePath("player.json");
            byte[] ownPlayerSave = File.ReadAllBytes(profilePath);
            work.Join(); while (!work.Joined) { Timeout(deadline); yield return null; }
            // Base64 of the encoded accessory list is a plain string fingerprint; later waits
            // detect a decoration edit by this text changing.
            string initialAccessories = Convert.ToBase64String(Json.Encode(DressWire.Decode(work.Current.Payload).Accessories));
            Require(!ReferenceEquals(PlayerProgress.Current, ownPlayer), "Shared editing uses an isolated player profile");

            // sewingController is private, so it is read by reflection from the MannequinScene
            // singleton.
            SewingController sewing = (SewingController)AccessTools.Field(typeof(MannequinScene), "sewingController").GetValue(Framework.SingletonBehaviour<MannequinScene>.Instance);
            Dress model = manager.activeDress;
            // Finds the first pair of joins i<j whose expanded resources share nothing. If joins 0
            // and 1 both touch panel 2, that pair is skipped; if join 0 and join 3 touch no common
            // panel, joinA=0 and joinB=3. The outer loop stops once a pair is found; with none,
            // both stay -1 and the Require below fails.
            int joinA = -1, joinB = -1;
            for (int i=0;i<model.panelJoins.Count && joinA<0;i++) {
                string[] a = Expanded(work, work.SewingResources(sewing, model.panelJoins[i]));
                for (int j=i+1;j<model.panelJoins.Count;j++) {
                    string[] b = Expanded(work, work.SewingResources(sewing, model.panelJoins[j]));
                    if (!a.Intersect(b).Any()) { joinA=i; joinB=j; break; }
                }
            }
            Require(joinA>=0 && joinB>=0, "Native sewing graph contains two independent seam groups");
            // The unexpanded lists are kept; the first entry of each stands for its group's lock
            // in the checks below.
            string[] groupA = work.SewingResources(sewing, model.panelJoins[joinA]);
            string[] groupB = work.SewingResources(sewing, model.panelJoins[joinB]);
            // The host enters sewing on joinA first and signals only after it owns that lock and
            // the scene is SEWING. The client then tries the same seam, must get a workbench error
            // mentioning "partner" and stay out of sewing, clears the error and enters joinB
            // instead.
            if (Role=="host") {
                sewing.InitializeWith(model.panelJoins[joinA]);
                while (!work.Own(groupA[0]) || manager.CurrentScene != GameManager.Scene.SEWING) { Timeout(deadline); yield return null; }
                File.WriteAllText(Path.Combine(root, "host-sewing-locked.done"), "ok");
            } else {
                while (!File.Exists(Path.Combine(root, "host-sewing-locked.done"))) { Timeout(deadline); yield return null; }
                sewing.InitializeWith(model.panelJoins[joinA]);
                while (work.Error==null || !work.Error.Contains("partner")) { Timeout(deadline); yield return null; }
                Require(manager.CurrentScene != GameManager.Scene.SEWING, "Native sewing entry refuses a partner-locked piece");
                // Clearing the error lets later waits and the Timeout message reflect only new
                // errors.
                work.Error = null;
                sewing.InitializeWith(model.panelJoins[joinB]);
                while (!work.Own(groupB[0]) || manager.CurrentScene != GameManager.Scene.SEWING) { Timeout(deadline); yield return null; }
            }
            File.WriteAllText(Path.Combine(root, Role+"-sewing-ready.done"), "ok");

            string peer = Role == "host" ? "client" : "host";
            while (!File.Exists(Path.Combine(root, peer+"-sewing-ready.done"))) { Timeout(deadline); yield return null; }
            // Waits until the shared parts list shows an owner on both groups' first resources;
            // the Require repeats the condition so it is recorded.
            while (!work.Current.Parts.Any(p => p.Resource==groupA[0] && p.Owner!=null) || !work.Current.Parts.Any(p => p.Resource==groupB[0] && p.Owner!=null)) { Timeout(deadline); yield return null; }
            Require(work.Current.Parts.Any(p => p.Resource==groupA[0] && p.Owner!=null) && work.Current.Parts.Any(p => p.Resource==groupB[0] && p.Owner!=null), "Both game processes hold disjoint sewing locks concurrently");
            File.WriteAllText(Path.Combine(root, Role+"-sewing-observed.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-sewing-observed.done"))) { Timeout(deadline); yield return null; }
            // Half a second of real time passes before the sewing camera and line mesh are read.
            yield return new WaitForSecondsRealtime(.5f);
            // Both fields are private to SewingController and read by reflection.
            Camera sewCamera = (Camera)AccessTools.Field(typeof(SewingController), "sewCamera").GetValue(sewing);
            MeshFilter sewLines = (MeshFilter)AccessTools.Field(typeof(SewingController), "patternLineMeshFilter").GetValue(sewing);
            Require(sewCamera.isActiveAndEnabled && sewLines.sharedMesh != null && sewLines.sharedMesh.vertexCount > 0, "Concurrent sewing has an active native camera and sewing-line mesh");
            SaveImage(sewCamera, Path.Combine(root, Role+"-sewing.png"));
            // While both sewing locks are held, the host takes the "decor" lock and, once it is
            // granted, turns the first accessory 10 degrees about the forward axis and releases.
            // It signals only after the lock is gone and the shared accessory text differs from
            // the starting fingerprint.
            if (Role=="host") {
                work.Begin("decorating", new[] { "decor" }, null, delegate {
                    model.AccessoryItems[0].RotateInLocalFrame(Quaternion.AngleAxis(10, Vector3.forward));
                    work.End("decorating"); });
                while (work.Own("decor") || Convert.ToBase64String(Json.Encode(DressWire.Decode(work.Current.Payload).Accessories)) == initialAccessories) { Timeout(deadline); yield return null; }
                File.WriteAllText(Path.Combine(root, "host-decor-done.done"), "ok");
            }
            // Both roles wait for the host's signal and for their own copy of the shared payload
            // to show the changed accessories.
            while (!File.Exists(Path.Combine(root, "host-decor-done.done")) || Convert.ToBase64String(Json.Encode(DressWire.Decode(work.Current.Payload).Accessories)) == initialAccessories) { Timeout(deadline); yield return null; }
            // Each side must still hold its own sewing group, host A and client B, after the
            // decoration edit.
            Require(work.Own(Role=="host" ? groupA[0] : groupB[0]), "Decoration edits coexist with ongoing independent sewing locks");

            Debug.Log("COOP_TEST_STAGE concurrent accessory edits");
                // The concurrent-edit merge below is about ordinary items, not
                // AccessoryItemPath ones.
                List<int> simple = Enumerable.Range(0, model.AccessoryItems.Count).Where(i => !(model.AccessoryItems[i] is AccessoryItemPath)).ToList();
                // With one ordinary accessory there is nothing to edit concurrently, so the host
                // makes a second; with zero or three or more this block is skipped.
                if (simple.Count==1) {
                    // Only one ordinary accessory: the host adds a copy of it, slightly
                    // shifted, through the native state-restore/Init path.
                    int before = model.AccessoryItems.Count;
                    // The copy goes through the codec: the wire form gains a shifted copy of the
                    // accessory, is encoded and restored, and the last restored accessory state is
                    // the new one. Its prefab is then instantiated under the mannequin with that
                    // state's local position, rotation and uniform scale before Init and
                    // AddAccessory join it to the dress.
                    if (Role=="host") work.Begin("decorating", new[]{"decor"}, null, delegate {
                        WireDress wire = DressCodec.Wire(model.state);
                        WireAccessory copy = Json.Copy(wire.Accessories[simple[0]]);
                        copy.Position = new WireVector { X = copy.Position.X + .02f, Y = copy.Position.Y, Z = copy.Position.Z };
                        wire.Accessories.Add(copy);
                        AccessoryItemState extra = DressCodec.Restore(DressWire.Encode(wire)).accessoryStates.Last();
                        AccessoryItem item = Object.Instantiate(extra.definition.prefab);
                        item.transform.SetParent(Framework.SingletonBehaviour<MannequinScene>.Instance.mannequin.transform, false);
                        item.transform.localPosition = extra.placedPos;
                        item.transform.localRotation = extra.placedRot;
                        item.transform.localScale = Vector3.one * extra.scale;
                        item.Init(extra, model); model.AddAccessory(item);
                        work.End("decorating"); });
                    // Wait until the whole edit, lease release included, reaches this peer too.
                    while (model.AccessoryItems.Count<=before || DressWire.Decode(work.Current.Payload).Accessories.Count<=before || work.Current.Parts.Any(p => p.Resource=="decor" && p.Owner!=null)) { Timeout(deadline); yield return null; }
                    // Recomputed on both roles after the copy arrives, so both lists now have two
                    // entries in the same order.
                    simple = Enumerable.Range(0, model.AccessoryItems.Count).Where(i => !(model.AccessoryItems[i] is AccessoryItemPath)).ToList();
                }
                if (simple.Count>=2) {
                    // The host edits the first ordinary accessory and the client the second; each
                    // scales its own by its factor and expects the other's factor on the
                    // partner's, host 1.25 and client 0.8. With starting scales 1.0 and 2.0, the
                    // host sets item one to 1.25 and expects item two at 1.6, while the client
                    // sets 1.6 and expects 1.25, so both sides agree whenever they start from the
                    // same scales.
                    int mine = Role=="host" ? simple[0] : simple[1], theirs = Role=="host" ? simple[1] : simple[0];
                    float myScale = model.state.accessoryStates[mine].scale * (Role=="host" ? 1.25f : .8f);
                    float peerScale = model.state.accessoryStates[theirs].scale * (Role=="host" ? .8f : 1.25f);
                    // The edit runs once the lock is granted, and this callback does not end the
                    // interaction, so the lease stays held until End below and both leases can be
                    // seen at once.
                    work.Begin("accessory/"+mine, new[] { "accessory/"+mine }, null, delegate {
                        AccessoryItem item = model.AccessoryItems[mine]; item.state.scale = myScale; item.transform.localScale = Vector3.one*myScale; });
                    // Waits for this player's own lease and a lease on the other accessory held by
                    // someone other than this player.
                    while (!work.Current.Parts.Any(p => p.Resource=="accessory/"+mine && p.Owner==work.PlayerId) || !work.Current.Parts.Any(p => p.Resource=="accessory/"+theirs && p.Owner!=null && p.Owner!=work.PlayerId)) { Timeout(deadline); yield return null; }
                    // The wait above is the real check, bounded by Timeout; Require(true) only
                    // records the message once it has passed.
                    Require(true, "Both players hold leases on different accessories at the same time");
                    File.WriteAllText(Path.Combine(root, Role+"-accessory-held.done"), "ok");
                    while (!File.Exists(Path.Combine(root, peer+"-accessory-held.done"))) { Timeout(deadline); yield return null; }
                    work.End("accessory/"+mine);
                    // Waits until no accessory lease remains and the partner's scale has arrived
                    // within 0.0001 of the expected value.
                    while (work.Current.Parts.Any(p => p.Resource.StartsWith("accessory/") && p.Owner!=null) || Math.Abs(model.state.accessoryStates[theirs].scale-peerScale)>.0001f) { Timeout(deadline); yield return null; }
                    for (var frame=0; frame<5; frame++) yield return null;
                    // Besides both scales, ReferenceEquals checks that the partner's item still
                    // holds the very state object in the dress's list, so the update was applied
                    // in place rather than by giving the item a new state.
                    Require(Math.Abs(model.state.accessoryStates[mine].scale-myScale)<.0001f && Math.Abs(model.AccessoryItems[theirs].transform.localScale.x-peerScale)<.0001f && ReferenceEquals(model.AccessoryItems[theirs].state, model.state.accessoryStates[theirs]), "Concurrent edits to different accessories merge, and the partner's accessory is updated in place");
                    File.WriteAllText(Path.Combine(root, Role+"-accessory-merged.done"), "ok");
                    while (!File.Exists(Path.Combine(root, peer+"-accessory-merged.done"))) { Timeout(deadline); yield return null; }
                } else Debug.Log("COOP_TEST_STAGE fewer than two simple accessories; concurrent accessory edits not exercised");

            Debug.Log("COOP_TEST_STAGE concurrent sewing completion");
            // Each process finishes the seam it is sewing through the private Finish method,
            // called with true.
            AccessTools.Method(typeof(SewingController), "Finish").Invoke(sewing, new object[] { true });
            // Seam indices from both groups' entries, parsed as in Expanded; the wait needs no
            // held jobs, all of them stitched in the shared payload, and no lock left anywhere.
            int[] joins = groupA.Concat(groupB).Select(s => int.Parse(s.Substring(5))).ToArray();
            while (work.HeldJobs!=0 || !joins.All(index => DressWire.Decode(work.Current.Payload).Joins[index].Stitched) || work.Current.Parts.Any(p => p.Owner!=null)) { Timeout(deadline); yield return null; }
            // Reads the local join states, so each process must hold both its own and the
            // partner's completion.
            Require(joins.All(index => model.state.joinStates[index].hasBeenStitched), "Both native sewing completions merge into one working dress");
            Require(work.Current.Parts.All(p => p.Owner==null), "Completed sewing releases seam and dependent-panel locks");
            File.WriteAllText(Path.Combine(root, Role+"-sewing-final.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-sewing-final.done"))) { Timeout(deadline); yield return null; }

            Debug.Log("COOP_TEST_STAGE shared cutting layout");
            // Switches to the cutting scene and gives it ten frames.
            manager.SetScene(GameManager.Scene.CUTTING, false);
            for (var frame=0; frame<10; frame++) yield return null;
            // The host drags panel 0 and the client the last panel, so with two or more panels
            // they pick different pieces.
            int selectedIndex = Role=="host" ? 0 : model.PanelPieces.Count-1;
            PatternPanel selected = model.PanelPieces[selectedIndex];
            // The drag starts on the native interactor; the lock is known only once the workbench
            // reports owning this panel.
            Framework.SingletonBehaviour<SharedPanelInteractor>.Instance.StartDrag(selected);
            while (!work.Own("panel/"+selectedIndex)) { Timeout(deadline); yield return null; }
            File.WriteAllText(Path.Combine(root, Role+"-layout-ready.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-layout-ready.done"))) { Timeout(deadline); yield return null; }
            // At least two panel locks held at once means both drags are live.
            while (work.Current.Parts.Count(p => p.Owner!=null && p.Resource.StartsWith("panel/")) < 2) { Timeout(deadline); yield return null; }
            Require(work.Current.Parts.Count(p => p.Owner!=null && p.Resource.StartsWith("panel/")) >=2, "Both players arrange separate pattern pieces on the shared table");
            File.WriteAllText(Path.Combine(root, Role+"-layout-observed.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-layout-observed.done"))) { Timeout(deadline); yield return null; }
            Framework.SingletonBehaviour<SharedPanelInteractor>.Instance.StopDrag();

            // Mirrored targets: the host puts panel 0 at x=-0.3, the client its last panel at
            // x=+0.3. The wait needs no held jobs, the shared layout's first entry within 0.001 of
            // -0.3 and its last within 0.001 of +0.3, so both moves must have reached this side.
            Vector3 candidate = Role=="host" ? new Vector3(-.3f,.25f,-.01f) : new Vector3(.3f,-.25f,-.01f);
            selected.WorldObj.SetActive(true);
            selected.WorldObj.transform.position = candidate;
            while (work.HeldJobs!=0 || Math.Abs(work.Current.Layout[0].Position.X+.3f)>.001f || Math.Abs(work.Current.Layout.Last().Position.X-.3f)>.001f) { Timeout(deadline); yield return null; }
            for (var frame=0; frame<5; frame++) yield return null;
            // The partner's piece is at the other end of the list: the last panel for the host,
            // panel 0 for the client.
            int partnerIndex = Role=="host" ? model.PanelPieces.Count-1 : 0;
            Require(Math.Abs(model.PanelPieces[partnerIndex].WorldObj.transform.position.x-(Role=="host" ? .3f : -.3f))<.001f, "Partner cutting layout appears in native pattern transforms");
            Button partnerTray = model.PanelPieces[partnerIndex].InventoryButton;
            // A piece the partner placed must be shown on the table and its tray button, if it has
            // one, hidden.
            Require(model.PanelPieces[partnerIndex].WorldObj.activeSelf && (partnerTray==null || !partnerTray.gameObject.activeSelf), "A piece the partner placed on the table leaves this player's sidebar tray");
            yield return new WaitForSecondsRealtime(.5f);
            SaveImage(manager.mainCamera, Path.Combine(root, Role+"-cutting.png"));
            File.WriteAllText(Path.Combine(root, Role+"-layout-final.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-layout-final.done"))) { Timeout(deadline); yield return null; }

            // An interaction released before its lock arrives must never start and
            // must leave no lock behind.
            Debug.Log("COOP_TEST_STAGE interaction released before its lock");
            // Begin and End run in the same frame, before the lock can be granted; started turns
            // true only if the callback runs.
            bool started = false;
            work.Begin("early-release", new[] { "panel/"+selectedIndex }, selected, delegate { started=true; });
            work.End("early-release");
            while (!work.Idle) { Timeout(deadline); yield return null; }
            // Five more frames let a late grant show up before the check.
            for (var frame=0; frame<5; frame++) yield return null;
            Require(!started && !work.Own("panel/"+selectedIndex) && work.HeldJobs==0, "An interaction released before its piece lock arrives never starts and leaves no lock");
            // The rotation knob takes the same lock a panel drag does.
            var knob = Framework.SingletonBehaviour<PatternRotationKnob>.Instance;
            // The piece is selected, the knob pressed and the selection cleared straight away, all
            // through private methods, so the knob's lock request loses its piece before it can be
            // granted.
            AccessTools.Method(typeof(SharedPanelInteractor), "Select").Invoke(Framework.SingletonBehaviour<SharedPanelInteractor>.Instance, new object[] { selected, false });
            AccessTools.Method(typeof(PatternRotationKnob), "OnPointerDown").Invoke(knob, new object[] { new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current) });
            AccessTools.Method(typeof(SharedPanelInteractor), "ClearSelection").Invoke(Framework.SingletonBehaviour<SharedPanelInteractor>.Instance, null);
            while (!work.Idle || work.HeldJobs!=0) { Timeout(deadline); yield return null; }
            for (var frame=0; frame<5; frame++) yield return null;
            Require(!knob.IsDragging && !work.Own("panel/"+selectedIndex), "A knob press that loses its piece before the lock arrives leaves the knob idle and the table usable");
            File.WriteAllText(Path.Combine(root, Role+"-early-release.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-early-release.done"))) { Timeout(deadline); yield return null; }

            // Putting a piece back in its tray is checked both ways: the host's
            // return reaching the client's table, and the host's tray surviving
            // the partner's next table edit.
            Debug.Log("COOP_TEST_STAGE piece put back in the tray");
            // Panel 0 is the host's piece from the layout stage. returnSettled means the piece is
            // off the table and its tray button, if any, is showing.
            PatternPanel returned = model.PanelPieces[0];
            var returnedTray = returned.InventoryButton==null ? null : returned.InventoryButton.gameObject;
            Func<bool> returnSettled = delegate { return !returned.WorldObj.activeSelf && (returnedTray==null || returnedTray.activeSelf); };
            if (Role=="host") {
                // ReturnToInventoryAnimation is private; it is fetched by reflection and started
                // as a coroutine on the CuttingRoom singleton. The host then waits until the piece
                // is off its table and the shared layout marks panel 0 hidden.
                Framework.SingletonBehaviour<CuttingRoom>.Instance.StartCoroutine((IEnumerator)AccessTools.Method(typeof(CuttingRoom), "ReturnToInventoryAnimation").Invoke(Framework.SingletonBehaviour<CuttingRoom>.Instance, new object[] { returned }));
                while (!work.Idle || work.HeldJobs!=0 || returned.WorldObj.activeSelf || work.Current.Layout[0].Visible) { Timeout(deadline); yield return null; }
                File.WriteAllText(Path.Combine(root, "host-returned.done"), "ok");
                // The host then waits for the client's nudge and for every lock to clear, so its
                // tray check comes after the partner's edit has finished.
                while (!File.Exists(Path.Combine(root, "client-nudged.done"))) { Timeout(deadline); yield return null; }
                while (!work.Idle || work.Current.Parts.Any(p => p.Owner!=null)) { Timeout(deadline); yield return null; }
                for (var frame=0; frame<10; frame++) yield return null;
                bool kept = returnSettled();
                // The diagnostic suffix is added only when the piece is still not settled,
                // reporting table, tray, mannequin and shared-layout flags.
                Require(kept, "A piece put back in the tray stays there after the partner's next table edit"+
                    (returnSettled() ? "" : " (table="+returned.WorldObj.activeSelf+" tray="+(returnedTray==null ? "none" : returnedTray.activeSelf.ToString())+" onMannequin="+returned.VisibleOnMannequin+"/"+returned.state.placedOnMannequin+" shared="+work.Current.Layout[0].Visible+"/"+DressWire.Decode(work.Current.Payload).Panels[0].Placed+")"));
            } else {
                // The client uses its own 20-second limit without Timeout, so a failure comes from
                // Require with the diagnostic text rather than a bare timeout.
                while (!File.Exists(Path.Combine(root, "host-returned.done"))) { Timeout(deadline); yield return null; }
                float deadlineTray = Time.realtimeSinceStartup+20;
                while (!returnSettled() && Time.realtimeSinceStartup<deadlineTray) { yield return null; }
                bool remote = returnSettled();
                Require(remote, "A piece the partner puts back in the tray leaves this player's table and returns to its tray"+
                    (returnSettled() ? "" : " (table="+returned.WorldObj.activeSelf+" tray="+(returnedTray==null ? "none" : returnedTray.activeSelf.ToString())+" onMannequin="+returned.VisibleOnMannequin+"/"+returned.state.placedOnMannequin+" cut="+returned.HasBeenCut+" shared="+work.Current.Layout[0].Visible+" scene="+manager.CurrentScene+")"));
                // Issue one table edit from the settled state.
                work.Begin("nudge", new[] { "panel/"+selectedIndex }, selected, delegate { selected.WorldObj.transform.position += new Vector3(.01f,0,0); work.End("nudge"); });
                while (!work.Idle || work.HeldJobs!=0) { Timeout(deadline); yield return null; }
                File.WriteAllText(Path.Combine(root, "client-nudged.done"), "ok");
            }
            File.WriteAllText(Path.Combine(root, Role+"-tray-return.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-tray-return.done"))) { Timeout(deadline); yield return null; }

            // Using the mouse wheel over the rotation knob takes the piece's lock
            // like dragging it does.
            Debug.Log("COOP_TEST_STAGE knob turned with the mouse wheel");
            // The last panel is the client's selected piece from the layout stage.
            int wheelIndex = model.PanelPieces.Count-1;
            if (Role=="client") {
                AccessTools.Method(typeof(SharedPanelInteractor), "Select").Invoke(Framework.SingletonBehaviour<SharedPanelInteractor>.Instance, new object[] { selected, false });
                // TestWheel is set to 1 while the client waits for the piece's lock; the rotation
                // is then applied and held for five frames before TestWheel goes back to 0.
                WorkbenchHooks.TestWheel = 1f;
                while (!work.Own("panel/"+wheelIndex)) { Timeout(deadline); yield return null; }
                // Drive the piece directly as the native knob does while dragging.
                selected.WorldObj.transform.rotation = Quaternion.Euler(0, 0, 37);
                for (var frame=0; frame<5; frame++) yield return null;
                WorkbenchHooks.TestWheel = 0f;
                while (!work.Idle || work.HeldJobs!=0) { Timeout(deadline); yield return null; }
                AccessTools.Method(typeof(SharedPanelInteractor), "ClearSelection").Invoke(Framework.SingletonBehaviour<SharedPanelInteractor>.Instance, null);
                File.WriteAllText(Path.Combine(root, "client-turned.done"), "ok");
            } else {
                // The host waits for the client's signal, then up to 20 seconds for the piece to
                // come within 0.1 degree of 37 degrees about z.
                while (!File.Exists(Path.Combine(root, "client-turned.done"))) { Timeout(deadline); yield return null; }
                Transform turned = model.PanelPieces[wheelIndex].WorldObj.transform;
                float deadlineWheel = Time.realtimeSinceStartup+20;
                while (Quaternion.Angle(turned.rotation, Quaternion.Euler(0,0,37))>.1f && Time.realtimeSinceStartup<deadlineWheel) { yield return null; }
                Require(Quaternion.Angle(turned.rotation, Quaternion.Euler(0,0,37))<=.1f, "A mouse-wheel turn of the rotation knob takes the piece's lock and reaches the partner");
            }
            File.WriteAllText(Path.Combine(root, Role+"-wheel.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-wheel.done"))) { Timeout(deadline); yield return null; }

            // The tray belongs to the table, not to whichever native scene this
            // process happens to be looking at: a piece the partner puts away while
            // this process is at the mannequin must still show in its tray.
            Debug.Log("COOP_TEST_STAGE tray kept while the partner is in another room");
            // The host lays panel 0 on the table under its lock and waits until the shared layout
            // shows it; the client then walks to the mannequin and signals, and only then does the
            // host put the piece back in the tray.
            var away = model.PanelPieces[0];
            var awayTray = away.InventoryButton==null ? null : away.InventoryButton.gameObject;
            if (Role=="host") {
                work.Begin("laying", new[] { "panel/0" }, away, delegate { away.ShowRepresentation3D(false, false, false); away.WorldObj.transform.position = new Vector3(-.3f,.25f,-.01f); work.End("laying"); });
                while (!work.Idle || work.HeldJobs!=0 || !work.Current.Layout[0].Visible) { Timeout(deadline); yield return null; }
                File.WriteAllText(Path.Combine(root, "host-laid.done"), "ok");
                while (!File.Exists(Path.Combine(root, "client-away.done"))) { Timeout(deadline); yield return null; }
                Framework.SingletonBehaviour<CuttingRoom>.Instance.StartCoroutine((IEnumerator)AccessTools.Method(typeof(CuttingRoom), "ReturnToInventoryAnimation").Invoke(Framework.SingletonBehaviour<CuttingRoom>.Instance, new object[] { away }));
                while (!work.Idle || work.HeldJobs!=0 || work.Current.Layout[0].Visible) { Timeout(deadline); yield return null; }
                File.WriteAllText(Path.Combine(root, "host-put-away.done"), "ok");
            } else {
                while (!File.Exists(Path.Combine(root, "host-laid.done")) || !away.WorldObj.activeSelf) { Timeout(deadline); yield return null; }
                // The client leaves for the mannequin through the workbench profile and gives the
                // scene ten frames before signalling that it is away.
                work.Profile.Navigate(GameManager.Scene.MANNEQUIN);
                for (var frame=0; frame<10; frame++) yield return null;
                File.WriteAllText(Path.Combine(root, "client-away.done"), "ok");
                // Waits for the host's signal and for the shared layout to drop panel 0, then up
                // to 20 seconds for the tray button to show while this process is still at the
                // mannequin.
                while (!File.Exists(Path.Combine(root, "host-put-away.done")) || work.Current.Layout[0].Visible) { Timeout(deadline); yield return null; }
                float deadline2 = Time.realtimeSinceStartup+20;
                while (awayTray!=null && !awayTray.activeSelf && Time.realtimeSinceStartup<deadline2) yield return null;
                Require(awayTray==null || awayTray.activeSelf, "A piece the partner puts back in the tray while this player is at the mannequin shows in this player's tray");
                // Back in the cutting scene, the piece must be off the table and in its tray.
                work.Profile.Navigate(GameManager.Scene.CUTTING);
                for (var frame=0; frame<15; frame++) yield return null;
                Require(!away.WorldObj.activeSelf && (awayTray==null || awayTray.activeSelf), "Back at the cutting table, that piece is in the tray and not on the table");
            }
            File.WriteAllText(Path.Combine(root, Role+"-away.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-away.done"))) { Timeout(deadline); yield return null; }

            // The native Accessories tab takes the decoration slot for as long as it is
            // open, like a native decoration dialog.
            Debug.Log("COOP_TEST_STAGE accessories tab takes the decorations");
            // Only the client opens the tab; TestAutoDecor is set for the duration and cleared
            // before returning to cutting. Switching to the Pattern tab must release the decor
            // lock within 20 seconds.
            if (Role=="client") {
                Workbench.TestAutoDecor = true;
                work.Profile.Navigate(GameManager.Scene.MANNEQUIN);
                Framework.SingletonBehaviour<SidebarInventory>.Instance.SetTab(SidebarInventory.Tab.ACCESSORIES);
                float tabDeadline = Time.realtimeSinceStartup+20;
                while (!work.Own("decor") && Time.realtimeSinceStartup<tabDeadline) { yield return null; }
                Require(work.Own("decor"), "Opening the Accessories tab at the mannequin takes the decorations");
                Framework.SingletonBehaviour<SidebarInventory>.Instance.SetTab(SidebarInventory.Tab.PATTERN);
                tabDeadline = Time.realtimeSinceStartup+20;
                while ((work.HeldJobs!=0 || work.Current.Parts.Any(p => p.Resource=="decor" && p.Owner!=null)) && Time.realtimeSinceStartup<tabDeadline) { yield return null; }
                Require(!work.Current.Parts.Any(p => p.Resource=="decor" && p.Owner!=null), "Leaving the Accessories tab gives the decorations back");
                Workbench.TestAutoDecor = false;
                work.Profile.Navigate(GameManager.Scene.CUTTING);
                for (var frame=0; frame<10; frame++) yield return null;
            }
            File.WriteAllText(Path.Combine(root, Role+"-decor-tab.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-decor-tab.done"))) { Timeout(deadline); yield return null; }

            // A mannequin colour picked by one player reaches the other player's working dress.
            Debug.Log("COOP_TEST_STAGE shared mannequin colour");
            // Every loaded MannequinDisplayColor other than the dress's current one; with none,
            // the stage is skipped on both roles.
            MannequinDisplayColor[] colours = Resources.FindObjectsOfTypeAll<MannequinDisplayColor>()
                .Where(c => c!=model.state.mannequinDisplayColor).ToArray();
            if (colours.Length>0) {
                string colourFile = Path.Combine(root, "host-mannequin-colour.txt");
                if (Role=="host") {
                    // The host picks the first candidate and waits until the shared payload
                    // carries its GUID in lower case.
                    MannequinDisplayColor picked = colours[0];
                    model.SetMannequinDisplayColor(picked);
                    while (!work.Idle || DressWire.Decode(work.Current.Payload).MannequinColor!=picked.GUID.ToLowerInvariant()) { Timeout(deadline); yield return null; }
                    // Written to a .tmp file and moved into place, so the file name appears only
                    // with its full content; the reader still retries on an IOException.
                    File.WriteAllText(colourFile+".tmp", picked.GUID.ToLowerInvariant());
                    File.Move(colourFile+".tmp", colourFile);
                }
                string expected = null;
                // Each pass checks the deadline, tries to read the file, and yields only while
                // nothing has been read yet.
                while (expected==null) {
                    Timeout(deadline);
                    if (File.Exists(colourFile)) { try { expected = File.ReadAllText(colourFile).Trim(); } catch (IOException) {} }
                    if (expected==null) yield return null;
                }
                // GUIDs are compared in lower case; the host's own dress must match too.
                while (model.state.mannequinDisplayColor==null || model.state.mannequinDisplayColor.GUID.ToLowerInvariant()!=expected) { Timeout(deadline); yield return null; }
                Require(true, "A mannequin colour change locks the shared fit and reaches the partner's working dress");
                File.WriteAllText(Path.Combine(root, Role+"-mannequin-colour.done"), "ok");
                while (!File.Exists(Path.Combine(root, peer+"-mannequin-colour.done"))) { Timeout(deadline); yield return null; }
            } else Debug.Log("COOP_TEST_STAGE only one mannequin colour is loaded; colour sync not exercised");

            Debug.Log("COOP_TEST_STAGE actual native cut");
            if (Role=="host") {
                // The host undoes the cut on panel 0 and waits until the shared payload shows it
                // uncut with no held jobs.
                model.PanelPieces[0].UndoCut();
                while (work.HeldJobs!=0 || DressWire.Decode(work.Current.Payload).Panels[0].Cut) { Timeout(deadline); yield return null; }
                // Under the panel's lock the piece is moved over a 12 by 8 grid of points inside
                // the fabric rectangle, at fractions column/13 and row/9, so no point lies on an
                // edge: column 1 row 1 is one thirteenth across and one ninth up. The search stops
                // at the first point where the piece is on the table in 3D and not overlapping,
                // after at most 96 tries.
                bool positioned=false;
                work.Begin("positioning", new[] { "panel/0" }, model.PanelPieces[0], delegate {
                    PatternPanel panel = model.PanelPieces[0];
                    panel.ShowRepresentation3D(false, false, false);
                    Rect fabric = (Rect)AccessTools.Property(typeof(CuttingRoom),"FabricRect").GetValue(Framework.SingletonBehaviour<CuttingRoom>.Instance,null);
                    // Native overlap checks read the 2D physics world, so transforms are
                    // synchronised before each check.
                    for (int column=1;column<=12 && !positioned;column++)
                        for (int row=1;row<=8 && !positioned;row++) {
                            panel.WorldObj.transform.position = new Vector3(Mathf.Lerp(fabric.xMin,fabric.xMax,column/13f),Mathf.Lerp(fabric.yMin,fabric.yMax,row/9f),-.01f);
                            Physics2D.SyncTransforms();
                            // PatternPanel's private Update is run by hand so IsOverlapping
                            // reflects the new position within the same callback.
                            AccessTools.Method(typeof(PatternPanel),"Update").Invoke(panel,null);
                            positioned = panel.IsWorld3D && !panel.IsOverlapping;
                        }
                    work.End("positioning"); });
                // Waits for the interaction to end; positioned stays false if the callback never
                // ran or found no spot.
                while (!work.Idle) { Timeout(deadline); yield return null; }
                Require(positioned, "Native paper overlap checks locate a valid scissors position"+(positioned ? "" : " (workbench error: "+(work.Error ?? "none")+")"));
                // The real scissors cut, then a wait until the shared payload marks panel 0 cut.
                Framework.SingletonBehaviour<CuttingRoom>.Instance.CutOutFabric(model.PanelPieces[0]);
                while (work.HeldJobs!=0 || !DressWire.Decode(work.Current.Payload).Panels[0].Cut) { Timeout(deadline); yield return null; }
                File.WriteAllText(Path.Combine(root, "host-recut.done"), "ok");
            }
            while (!File.Exists(Path.Combine(root, "host-recut.done")) || !DressWire.Decode(work.Current.Payload).Panels[0].Cut) { Timeout(deadline); yield return null; }
            for (var frame=0; frame<5; frame++) yield return null;
            // Both processes must show the cut in their own dress state and have a fabric cutout
            // tied to that exact panel state object.
            Require(model.state.panelStates[0].hasBeenCut, "Native undo-cut and scissors recut synchronize to both working dresses");
            Require(Framework.SingletonBehaviour<CuttingRoom>.Instance.CutOutPieces.Any(c => ReferenceEquals(c.sourceState, model.state.panelStates[0])), "Received cut regenerates the native fabric cutout mask");

            File.WriteAllText(Path.Combine(root, Role+"-cut-final.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-cut-final.done"))) { Timeout(deadline); yield return null; }

            // A cut piece's hole stays in the fabric after the piece goes back to the
            // tray and the cutouts are rebuilt.
            Debug.Log("COOP_TEST_STAGE hole kept after its cut piece goes to the tray");
            // Looks up the cutout tied to panel 0's state each time it is called; First throws
            // when none exists, which fails the run through Run.
            Func<Vector3> holePosition = () => Framework.SingletonBehaviour<CuttingRoom>.Instance.CutOutPieces
                .First(c => ReferenceEquals(c.sourceState, model.state.panelStates[0])).transform.position;
            // Hole position taken before the piece goes back to the tray.
            Vector3 holeBefore = holePosition();
            if (Role=="host") {
                Framework.SingletonBehaviour<CuttingRoom>.Instance.StartCoroutine((IEnumerator)AccessTools.Method(typeof(CuttingRoom), "ReturnToInventoryAnimation").Invoke(Framework.SingletonBehaviour<CuttingRoom>.Instance, new object[] { model.PanelPieces[0] }));
                while (!work.Idle || work.HeldJobs!=0 || model.PanelPieces[0].WorldObj.activeSelf) { Timeout(deadline); yield return null; }
            }
            while (work.Current.Layout[0].Visible || model.PanelPieces[0].WorldObj.activeSelf) { Timeout(deadline); yield return null; }
            // Sets Workbench's private cutoutsDirty flag, then waits ten frames before measuring
            // again.
            AccessTools.Field(typeof(Workbench),"cutoutsDirty").SetValue(work,true);
            for (var frame=0; frame<10; frame++) yield return null;
            // The hole must stay within 0.001; the message includes the distance to three
            // decimals.
            Require(Vector3.Distance(holePosition(), holeBefore)<.001f, "A cut piece's hole stays in the fabric after the piece goes back to the tray and the holes are rebuilt (moved "+Vector3.Distance(holePosition(), holeBefore).ToString("0.000")+")");
            File.WriteAllText(Path.Combine(root, Role+"-hole-kept.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-hole-kept.done"))) { Timeout(deadline); yield return null; }

            Debug.Log("COOP_TEST_STAGE piece placed on the mannequin");
            // The host places panel 0 on the mannequin under its lock, hiding its tray button
            // first, and waits for the shared payload to mark it placed.
            var placedPiece = model.PanelPieces[0];
            var placedTray = placedPiece.InventoryButton==null ? null : placedPiece.InventoryButton.gameObject;
            if (Role=="host") {
                work.Begin("placing", new[] { "panel/0" }, placedPiece, delegate {
                    if (placedTray!=null) placedTray.SetActive(false);
                    placedPiece.ShowRepresentationMannequin(true);
                    work.End("placing"); });
                while (!work.Idle || work.HeldJobs!=0 || !DressWire.Decode(work.Current.Payload).Panels[0].Placed) { Timeout(deadline); yield return null; }
            } else {
                // The client gives it 20 seconds of its own, checks the placed flag, mannequin
                // visibility and hidden tray, then walks to the mannequin to check again from
                // there.
                float placeDeadline = Time.realtimeSinceStartup+20;
                while (!placedPiece.state.placedOnMannequin && Time.realtimeSinceStartup<placeDeadline) yield return null;
                for (var frame=0; frame<5; frame++) yield return null;
                Require(placedPiece.state.placedOnMannequin && placedPiece.VisibleOnMannequin && (placedTray==null || !placedTray.activeSelf), "A piece the partner puts on the mannequin leaves this player's tray and appears on the mannequin (placed="+placedPiece.state.placedOnMannequin+" shown="+placedPiece.VisibleOnMannequin+" tray="+(placedTray==null ? "none" : placedTray.activeSelf.ToString())+")");
                work.Profile.Navigate(GameManager.Scene.MANNEQUIN);
                for (var frame=0; frame<15; frame++) yield return null;
                Require(placedPiece.VisibleOnMannequin && (placedTray==null || !placedTray.activeSelf), "The partner's placed piece is still on the mannequin when this player walks over to it");
                work.Profile.Navigate(GameManager.Scene.CUTTING);
                for (var frame=0; frame<10; frame++) yield return null;
            }
            File.WriteAllText(Path.Combine(root, Role+"-placed.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-placed.done"))) { Timeout(deadline); yield return null; }

            Debug.Log("COOP_TEST_STAGE sew buttons follow the partner's sewing");
            // _joinUI is read by reflection and used as a dictionary keyed by PanelJoin; Contains
            // tells whether a join currently has a sew button.
            var joinButtons = (System.Collections.IDictionary)AccessTools.Field(typeof(MannequinScene), "_joinUI").GetValue(Framework.SingletonBehaviour<MannequinScene>.Instance);
            if (Role=="client") {
                work.Profile.Navigate(GameManager.Scene.MANNEQUIN);
                for (var frame=0; frame<15; frame++) yield return null;
                // The client reports the first join that has a button, as its index in the dress,
                // or -1 when none does; the host reads this file to know which seam to lock.
                PanelJoin partnerJoin = model.panelJoins.FirstOrDefault(j => joinButtons.Contains(j));
                File.WriteAllText(Path.Combine(root, "client-sew-join.txt"), partnerJoin==null ? "-1" : model.panelJoins.IndexOf(partnerJoin).ToString());
                if (partnerJoin!=null) {
                    // signalled tests for a marker file by name in the root.
                    Func<string, bool> signalled = name => File.Exists(Path.Combine(root, name));
                    while (!signalled("host-sew-started.done")) { Timeout(deadline); yield return null; }
                    // Each wait here has its own 20-second limit, and the Require after it reports
                    // the outcome.
                    float hide = Time.realtimeSinceStartup+20;
                    while (joinButtons.Contains(partnerJoin) && Time.realtimeSinceStartup<hide) { yield return null; }
                    Require(!joinButtons.Contains(partnerJoin), "A seam the partner starts sewing loses its sew button here");
                    File.WriteAllText(Path.Combine(root, "client-sew-hidden.done"), "ok");
                    while (!signalled("host-sew-cancelled.done")) { Timeout(deadline); yield return null; }
                    hide = Time.realtimeSinceStartup+20;
                    while (!joinButtons.Contains(partnerJoin) && Time.realtimeSinceStartup<hide) { yield return null; }
                    Require(joinButtons.Contains(partnerJoin), "The sew button comes back when the partner cancels sewing");
                    File.WriteAllText(Path.Combine(root, "client-sew-back.done"), "ok");
                    while (!signalled("host-sew-finished.done")) { Timeout(deadline); yield return null; }
                    hide = Time.realtimeSinceStartup+20;
                    // The button must be gone, the join stitched locally and no locks held before
                    // the ten settling frames and the check.
                    while (!(!joinButtons.Contains(partnerJoin) && partnerJoin.state.hasBeenStitched && !work.Current.Parts.Any(p => p.Owner!=null)) && Time.realtimeSinceStartup<hide) { yield return null; }
                    for (var frame=0; frame<10; frame++) yield return null;
                    int index = model.panelJoins.IndexOf(partnerJoin);
                    Require(!joinButtons.Contains(partnerJoin) && partnerJoin.state.hasBeenStitched, "A seam the partner finished sewing has no sew button here"+(
                    !joinButtons.Contains(partnerJoin) && partnerJoin.state.hasBeenStitched ? ""
                        : " (button="+joinButtons.Contains(partnerJoin)+" stitched="+partnerJoin.state.hasBeenStitched+"/"+model.state.joinStates[index].hasBeenStitched+" shared="+DressWire.Decode(work.Current.Payload).Joins[index].Stitched+" selected="+(Framework.SingletonBehaviour<SharedPanelInteractor>.Instance.SelectedPanel!=null)+" scene="+manager.CurrentScene+")"));
                } else Debug.Log("COOP_TEST_STAGE no open seam on the guest's mannequin; sew buttons not exercised");
                work.Profile.Navigate(GameManager.Scene.CUTTING);
                for (var frame=0; frame<10; frame++) yield return null;
            } else {
                while (!File.Exists(Path.Combine(root, "client-sew-join.txt"))) { Timeout(deadline); yield return null; }
                // With -1 both roles skip the sewing steps and go straight to the common barrier.
                int seam = int.Parse(File.ReadAllText(Path.Combine(root, "client-sew-join.txt")));
                if (seam>=0) {
                    // The empty callback holds the seam lock without changing anything, so the
                    // client sees sewing start; ending it with no change is the cancel.
                    work.Begin("sew-check", new[] { "seam/"+seam }, null, delegate {});
                    while (!work.Own("seam/"+seam)) { Timeout(deadline); yield return null; }
                    File.WriteAllText(Path.Combine(root, "host-sew-started.done"), "ok");
                    while (!File.Exists(Path.Combine(root, "client-sew-hidden.done"))) { Timeout(deadline); yield return null; }
                    work.End("sew-check");
                    while (!work.Idle || work.HeldJobs!=0) { Timeout(deadline); yield return null; }
                    File.WriteAllText(Path.Combine(root, "host-sew-cancelled.done"), "ok");
                    while (!File.Exists(Path.Combine(root, "client-sew-back.done"))) { Timeout(deadline); yield return null; }
                    // The second lock on the same seam marks it stitched and releases, the
                    // finished sew the client then checks.
                    work.Begin("sew-check", new[] { "seam/"+seam }, null, delegate { model.state.joinStates[seam].hasBeenStitched = true; work.End("sew-check"); });
                    while (!work.Idle || work.HeldJobs!=0 || !DressWire.Decode(work.Current.Payload).Joins[seam].Stitched) { Timeout(deadline); yield return null; }
                    File.WriteAllText(Path.Combine(root, "host-sew-finished.done"), "ok");
                }
            }
            File.WriteAllText(Path.Combine(root, Role+"-sew-buttons.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-sew-buttons.done"))) { Timeout(deadline); yield return null; }

            // Taking a slice off the fabric roll is a table edit too: the shared roll
            // length drops by the cut amount on both players.
            Debug.Log("COOP_TEST_STAGE shared slice discard");
            // Read by both roles as the length to compare against after the host's discard.
            float lengthBefore = work.Current.Table.Length;
            if (Role=="host") {
                // FabricUsageCounter and its FabricStartOffset are reached by reflection; the host
                // discards from 0.2 past the current start.
                object counter = AccessTools.Property(typeof(CuttingRoom),"FabricUsageCounter").GetValue(Framework.SingletonBehaviour<CuttingRoom>.Instance,null);
                float sliceStart = (float)AccessTools.Property(counter.GetType(),"FabricStartOffset").GetValue(counter,null);
                Framework.SingletonBehaviour<CuttingRoom>.Instance.DiscardFabricSlice(sliceStart+.2f, false);
                // The host waits until the shared table length has dropped by more than 0.0001.
                while (!work.Idle || work.Current.Table.Length>=lengthBefore-.0001f) { Timeout(deadline); yield return null; }
                File.WriteAllText(Path.Combine(root, "host-discard.done"), "ok");
            }
            // Both wait for the host's signal, a shorter shared length and no locks; the displayed
            // fabric piece must then match the shared length within 0.01.
            while (!File.Exists(Path.Combine(root, "host-discard.done")) || work.Current.Table.Length>=lengthBefore-.0001f || work.Current.Parts.Any(p => p.Owner!=null)) { Timeout(deadline); yield return null; }
            for (var frame=0; frame<10; frame++) yield return null;
            FabricPiece displayed = (FabricPiece)AccessTools.Field(typeof(CuttingRoom),"_displayedFabricPiece").GetValue(Framework.SingletonBehaviour<CuttingRoom>.Instance);
            Require(displayed!=null && Math.Abs(displayed.length-work.Current.Table.Length)<.01f, "A slice discard shortens the shared roll identically on both players ("+lengthBefore+" -> "+work.Current.Table.Length+")");
            File.WriteAllText(Path.Combine(root, Role+"-discard-final.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-discard-final.done"))) { Timeout(deadline); yield return null; }

            // Rebuilding the shared dress, as a customer visit does, must still offer
            // the same sew buttons on the mannequin.
            if (Role=="client") {
                Debug.Log("COOP_TEST_STAGE sew buttons after the dress is rebuilt");
                work.Profile.Navigate(GameManager.Scene.MANNEQUIN);
                for (var frame=0; frame<30; frame++) yield return null;
                var rebuildButtons = (System.Collections.IDictionary)AccessTools.Field(typeof(MannequinScene), "_joinUI").GetValue(Framework.SingletonBehaviour<MannequinScene>.Instance);
                // Seams with sew buttons are kept as indices rather than PanelJoin objects, so
                // they can be looked up again on whatever dress Build makes active.
                List<int> offered = manager.activeDress.panelJoins.Where(j => rebuildButtons.Contains(j)).Select(j => manager.activeDress.panelJoins.IndexOf(j)).ToList();
                if (offered.Count>0) {
                    // The dress is cleared and rebuilt from the shared payload by
                    // SharedWorkspace's static Build, stepped inline here.
                    manager.ClearDress();
                    var build = (IEnumerator)AccessTools.Method(typeof(SharedWorkspace),"Build").Invoke(null,new object[]{DressCodec.Restore(work.Current.Payload)});
                    while (build.MoveNext()) yield return build.Current;
                    float deadlineRebuild = Time.realtimeSinceStartup+20;
                    Func<bool> pairStillOffered = delegate { return offered.All(i => rebuildButtons.Contains(manager.activeDress.panelJoins[i])); };
                    // Up to 20 seconds for every remembered index to have a button on the rebuilt
                    // dress; the message counts how many do.
                    while (!pairStillOffered() && Time.realtimeSinceStartup<deadlineRebuild) { yield return null; }
                    Require(pairStillOffered(), "After the shared dress is rebuilt, as a customer visit does, the mannequin offers the same seams again ("+offered.Count(i => rebuildButtons.Contains(manager.activeDress.panelJoins[i]))+"/"+offered.Count+")");
                } else Debug.Log("COOP_TEST_STAGE no sew buttons on the guest's mannequin; rebuild not exercised");
            }

            // The host places every piece and stitches every join in one locked edit;
            // the guest's mannequin must then offer Finish dress.
            Debug.Log("COOP_TEST_STAGE partner finishes the sewing");
            // finishDressPrompt is read by reflection before the host's edit; the client polls its
            // active state.
            GameObject finishPrompt = (GameObject)AccessTools.Field(typeof(MannequinScene), "finishDressPrompt").GetValue(Framework.SingletonBehaviour<MannequinScene>.Instance);
            if (Role=="host") {
                Dress dress = manager.activeDress;
                // One resource per panel and seam, such as panel/0 to panel/2 and seam/0 and
                // seam/1 for three panels and two seams, so the whole dress is locked for a single
                // edit.
                string[] finishResources = dress.PanelPieces.Select((p,i) => "panel/"+i).Concat(dress.panelJoins.Select((j,i) => "seam/"+i)).ToArray();
                while (!File.Exists(Path.Combine(root, "client-at-mannequin.done"))) { Timeout(deadline); yield return null; }
                work.Begin("finishing", finishResources, null, delegate {
                    // Inside that edit every unplaced piece goes onto the mannequin, every join is
                    // stitched, and GameManager checks completion before release.
                    foreach (PatternPanel p in dress.PanelPieces) if (!p.state.placedOnMannequin) p.ShowRepresentationMannequin(false);
                    foreach (PanelJoin j in dress.panelJoins) j.state.hasBeenStitched = true;
                    manager.CheckDressCompletion();
                    work.End("finishing"); });
                // Waits until the shared payload shows all joins stitched.
                while (!work.Idle || work.HeldJobs!=0 || DressWire.Decode(work.Current.Payload).Joins.Any(j => !j.Stitched)) { Timeout(deadline); yield return null; }
            } else {
                // The client goes to the mannequin, signals, and gives the prompt up to 30 seconds
                // to appear.
                work.Profile.Navigate(GameManager.Scene.MANNEQUIN);
                for (var frame=0; frame<10; frame++) yield return null;
                File.WriteAllText(Path.Combine(root, "client-at-mannequin.done"), "ok");
                float hintdeadline = Time.realtimeSinceStartup+30;
                while ((finishPrompt==null || !finishPrompt.activeSelf) && Time.realtimeSinceStartup<hintdeadline) yield return null;
                Require(finishPrompt!=null && finishPrompt.activeSelf, "When the partner sews the last seam, this player's mannequin offers Finish dress (complete="+manager.activeDress.state.sewingComplete+")");
            }
            File.WriteAllText(Path.Combine(root, Role+"-finish-offered.done"), "ok");
            while (!File.Exists(Path.Combine(root, peer+"-finish-offered.done"))) { Timeout(deadline); yield return null; }

            // Invokes PlayerProgress's static Save with a null argument while the shared profile
            // is current, then compares the personal file byte for byte with the copy read before
            // Join.
            AccessTools.Method(typeof(PlayerProgress), "Save").Invoke(null, new object[] { null });
            Require(File.ReadAllBytes(profilePath).SequenceEqual(ownPlayerSave), "Shared editing cannot write into the personal player save");
            // Leave, then wait until the profile is inactive; player progress and the dress text
            // must be back to what they were before Join.
            work.Leave(); while (work.Profile.Active) { Timeout(deadline); yield return null; }
            Require(ReferenceEquals(PlayerProgress.Current, ownPlayer), "Leaving collaboration restores the personal progression object");
            Require(DressCodec.Capture(manager.activeDress.state)==initialPayload, "Leaving collaboration restores the original personal dress");
        }

        /// <summary>
        /// Does nothing until the deadline has passed; then throws a TimeoutException listing the
        /// workbench error, held jobs, idle state and each held lock marked mine or partner, such
        /// as "seam/2(mine),panel/0(partner)". It finds the workbench through CoopPlugin.Instance
        /// so any stage can call it, and copes with a missing plugin or workbench.
        /// </summary>
        static void Timeout(float deadline) {
            if (Time.realtimeSinceStartup<=deadline) return;
            var work = CoopPlugin.Instance==null ? null : CoopPlugin.Instance.Work;
            string locks = work==null || work.Current==null ? "none" : string.Join(",", work.Current.Parts.Where(p => p.Owner!=null).Select(p => p.Resource+(p.Owner==work.PlayerId ? "(mine)" : "(partner)")).ToArray());
            throw new TimeoutException("Timed out waiting for co-op runtime state: error="+(work==null ? "" : work.Error)+"; jobs="+(work==null ? 0 : work.HeldJobs)+"; idle="+(work!=null && work.Idle)+"; locks="+locks);
        }
        /// <summary>
        /// Writes to a .tmp file first and then swaps it in, so the peer waiting for this report
        /// sees the name only with full content. File.Move fails when the target exists, so
        /// File.Replace with no backup is used in that case.
        /// </summary>
        static void Write(Report report) {
            string path = Path.Combine(root, Role+"-report.json"), temporary = path+".tmp";
            File.WriteAllBytes(temporary, Json.Encode(report));
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }
        /// <summary>
        /// Lowercase hex SHA-256 of the text's UTF-8 bytes, 64 characters with the dashes
        /// BitConverter puts in removed.
        /// </summary>
        static string Hash(string text) {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-","").ToLowerInvariant();
        }
        /// <summary>
        /// Renders one frame of the camera into a 600 by 800 texture with a 24-bit depth buffer and
        /// saves it as PNG. The finally block puts back the camera's target and the active render
        /// texture and frees both temporary textures even when reading or writing throws.
        /// </summary>
        static void SaveImage(Camera camera, string path) {
            var oldTarget = camera.targetTexture; var oldActive = RenderTexture.active;
            var target = new RenderTexture(600, 800, 24); var image = new Texture2D(600, 800, TextureFormat.RGB24, false);
            try { camera.targetTexture = target; camera.Render(); RenderTexture.active = target; image.ReadPixels(new Rect(0,0,600,800), 0, 0); image.Apply(); File.WriteAllBytes(path, image.EncodeToPNG()); }
            finally { camera.targetTexture = oldTarget; RenderTexture.active = oldActive; target.Release(); Object.Destroy(target); Object.Destroy(image); }
        }
        /// <summary>
        /// Serialised by Json.Encode in Write. Error is set only on failure; Panels, Seams,
        /// Accessories and ReceivedSha256 only on the full passed report, so story-only and failed
        /// reports leave them at default values.
        /// </summary>
        [DataContract] private sealed class Report { [DataMember] public string Status, Role, Error, ReceivedSha256; [DataMember] public int Panels, Seams, Accessories; [DataMember] public List<string> Checks; }
    }
}
