/*
 * Drives an automated co-op crafting run through the game's own controllers. While the static
 * driving flag is set, Harmony prefixes answer the InputReader button getters, and a transpiler
 * sends every Input.mousePosition read in SewingController and FabricScissors to a stored screen
 * point. Craft is a coroutine run on both peers: the host buys fabric, then both wait for shared
 * state to match, split panels by index parity for cutting and placement, and sew free seam groups
 * side by side. Audit hooks count stitches, finishes, cuts and reviews and write them through
 * Note, while errors they detect wait in auditError until Guard or RecordRequirements throws them.
 * Install must run before Craft for any of the redirection to apply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using Framework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace DressmakerCoop.Plugin
{
    /// <summary>
    /// Opt-in native crafting check: game buttons, scissors, seam progress
    /// and grading remain owned by their native handlers.
    /// Only the mouse position is redirected and button getters driven.
    /// </summary>
    internal static class NativeCrafting
    {
        /// <summary>
        /// One recorded audit entry; the whole list of these is serialized on every Note, and Time
        /// holds realtimeSinceStartup at the moment of recording.
        /// </summary>
        [DataContract]
        private sealed class AuditEvent
        {
            [DataMember] public string Kind;
            [DataMember] public string Detail;
            [DataMember] public float Value;
            [DataMember] public float Time;
        }

        /// <summary>
        /// Grows for the life of the process and is never trimmed, so each rewrite of the JSON file
        /// holds the full history of every earlier Craft call.
        /// </summary>
        private static readonly List<AuditEvent> events = new List<AuditEvent>();
        /// <summary>
        /// driving gates every override; while it is true, sew answers SewButton, slower answers
        /// DownKey, and every other patched button getter reads as false.
        /// </summary>
        private static bool driving, sew, slower;
        /// <summary>
        /// Screen-space point handed to the patched controllers in place of the real cursor; Craft
        /// rewrites it while aiming the scissors and while sewing.
        /// </summary>
        private static Vector3 mouse;
        /// <summary>
        /// Set only by FinishAudit or ReviewAudit and never reset here, so one bad event makes
        /// every later Guard call throw.
        /// </summary>
        private static string auditError;
        /// <summary>
        /// Cumulative across commissions; Craft snapshots them before sewing and compares deltas,
        /// so counts from earlier runs cannot satisfy later checks.
        /// </summary>
        private static int naturalFinishes, stitches, cuts, concurrentFrames;
        /// <summary>
        /// Requires both the runtime check and the variable set to exactly "1"; values such as
        /// "true" leave the audits disabled.
        /// </summary>
        internal static bool Enabled { get { return RuntimeCheck.Enabled && Environment.GetEnvironmentVariable("DRESSMAKER_COOP_NATIVE_CRAFT") == "1"; } }
        /// <summary>
        /// Defaults to 2 when the variable is unset; int.Parse throws on non-numeric text.
        /// </summary>
        internal static int CommissionCount { get { return int.Parse(Environment.GetEnvironmentVariable("DRESSMAKER_COOP_CRAFT_COUNT") ?? "2"); } }
        private static string Root { get { return Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_ROOT"); } }
        /// <summary>
        /// Appends an event and rewrites the role's complete audit file, so a reader polling the
        /// file always sees whole JSON.
        /// </summary>
        private static void Note(string kind, string detail, float value)
        {
            events.Add(new AuditEvent
            {
                Kind = kind,
                Detail = detail,
                Value = value,
                Time = Time.realtimeSinceStartup
            });
            // For example, the host writes host-native-craft.json under the test root.
            string path = Path.Combine(Root, RuntimeCheck.Role + "-native-craft.json");
            // Writing to a .tmp sibling first and swapping it in keeps a concurrent reader from
            // ever opening a half-written file.
            File.WriteAllBytes(path + ".tmp", Json.Encode(events));
            // Up to six tries: after failures on attempts 0 to 4 it sleeps 25, 50, 100, 200 and
            // 400 ms (775 ms in all), and a sixth IOException is rethrown.
            for (int attempt = 0;; attempt++)
            {
                try
                {
                    // File.Replace requires an existing destination, so the first write of a run
                    // falls back to Move.
                    if (File.Exists(path)) File.Replace(path + ".tmp", path, null);
                    else File.Move(path + ".tmp", path);
                    break;
                }
                catch (IOException)
                {
                    if (attempt >= 5) throw;
                    Thread.Sleep(25 << attempt);
                }
            }
            Debug.Log("COOP_NATIVE " + kind + " " + detail + " value=" + value);
        }

        /// <summary>
        /// Wires every hook; each patch stays inert until driving is set or Enabled and an active
        /// campaign let the audit hooks record.
        /// </summary>
        internal static void Install(Harmony h)
        {
            // Each listed getter gets the same prefix; Input tells them apart by the original
            // method name.
            foreach (string name in new[] { "SewButton", "LeftMouse", "LeftMouseDown", "LeftMouseUp", "LeftKey", "RightKey", "UpKey", "DownKey", "UpKeyDown", "DownKeyDown" })
                h.Patch(AccessTools.PropertyGetter(typeof(InputReader), name),
                    new HarmonyMethod(typeof(NativeCrafting), "Input"));
            // Methods without an IL body (abstract or extern) are skipped because a transpiler has
            // nothing to rewrite there.
            foreach (Type t in new[] { typeof(SewingController), typeof(FabricScissors) })
                foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.GetMethodBody() != null))
                    h.Patch(m, transpiler: new HarmonyMethod(typeof(NativeCrafting), "MouseInput"));
            h.Patch(AccessTools.Method(typeof(SewingController), "AddStitch"),
                new HarmonyMethod(typeof(NativeCrafting), "Stitch"));
            h.Patch(AccessTools.Method(typeof(SewingController), "Finish"),
                new HarmonyMethod(typeof(NativeCrafting), "FinishAudit"));
            // A postfix, so grainQuality already holds the value the native method just set when
            // CutAudit reads it.
            h.Patch(AccessTools.Method(typeof(PatternPanel), "SetGrainQuality"),
                postfix: new HarmonyMethod(typeof(NativeCrafting), "CutAudit"));
            h.Patch(AccessTools.Method(typeof(GameManager), "SubmitCommission"),
                new HarmonyMethod(typeof(NativeCrafting), "ReviewAudit"));
        }
        /// <summary>
        /// Returning false skips the native getter and hands back __result. While driving and
        /// unpaused, get_DownKey yields slower, get_SewButton yields sew, and any other patched
        /// getter yields false; pausing forces every one to false.
        /// </summary>
        private static bool Input(MethodBase __originalMethod, ref bool __result)
        {
            if (!driving) return true;
            __result = !SingletonBehaviour<GameManager>.Instance.IsPaused &&
                (__originalMethod.Name == "get_SewButton" ? sew :
                 __originalMethod.Name == "get_DownKey" && slower);
            return false;
        }
        /// <summary>
        /// Swaps each call to the static mousePosition getter for Mouse, which also takes no
        /// arguments and returns a Vector3, so the IL stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> MouseInput(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction i in instructions)
            {
                MethodInfo m = i.operand as MethodInfo;
                if (m != null && m.DeclaringType == typeof(UnityEngine.Input) && m.Name == "get_mousePosition")
                    i.operand = AccessTools.Method(typeof(NativeCrafting), "Mouse");
                yield return i;
            }
        }
        private static Vector3 Mouse() { return driving ? mouse : UnityEngine.Input.mousePosition; }
        /// <summary>
        /// Counts only stitches made while this code holds the sew button, so AddStitch calls from
        /// other paths are ignored.
        /// </summary>
        private static void Stitch() { if (driving && sew) stitches++; }
        /// <summary>
        /// __0 is the first bool argument of Finish; true is treated as a completed seam, false as
        /// a detected error that leads to a retry.
        /// </summary>
        private static void FinishAudit(SewingController __instance, bool __0)
        {
            if (!Enabled || !CoopPlugin.Instance.Campaign.Active) return;
            // Scans the live call stack for an AddStitch frame; a Finish reached any other way
            // records an error that fails the run later, but the event is still noted.
            bool stitchCaller = new System.Diagnostics.StackTrace().GetFrames().Any(
                f => f.GetMethod().Name.Contains("AddStitch"));
            if (!stitchCaller) auditError = "Sewing completion was invoked outside native AddStitch";
            // AverageAccuracy is read by reflection from the finishing controller and becomes the
            // event value.
            if (__0)
            {
                naturalFinishes++;
                Note("seam-finished", "Native AddStitch reached the end of the seam",
                    (float)AccessTools.Property(typeof(SewingController), "AverageAccuracy").GetValue(__instance, null));
            }
            else Note("seam-retry", "Native controller detected an error", 0);
        }
        /// <summary>
        /// Records only on the peer whose Work reports owning "table", so a cut shared to both
        /// players is counted once; IndexOf gives -1 for a panel not in the active dress.
        /// </summary>
        private static void CutAudit(PatternPanel __instance)
        {
            if (!Enabled || !CoopPlugin.Instance.Campaign.Active || !CoopPlugin.Instance.Work.Own("table")) return;
            cuts++;
            Note("panel-cut", "panel/" + SingletonBehaviour<GameManager>.Instance.activeDress.PanelPieces.IndexOf(__instance), __instance.state.grainQuality);
        }
        /// <summary>
        /// The prefix returns void, so submission always continues; a non-null outcome only flags
        /// the run as failed.
        /// </summary>
        private static void ReviewAudit(QuestDefinition.QuestOutcome? __0)
        {
            if (!Enabled || !CoopPlugin.Instance.Campaign.Active) return;
            if (__0 != null) auditError = "A forced commission outcome was supplied";
            Note("review", __0 != null ? "FORCED" : "Native grading; outcome argument is null", 0);
        }
        /// <summary>
        /// Called on each frame of every wait loop; it throws on a stored audit error, a fatal
        /// campaign state, or once realtime passes the deadline.
        /// </summary>
        private static void Guard(float deadline)
        {
            if (auditError != null) throw new InvalidOperationException(auditError);
            if (CoopPlugin.Instance.Campaign.Fatal || Time.realtimeSinceStartup > deadline)
                throw new TimeoutException("Native craft timed out: " + CoopPlugin.Instance.Work.Error + "; " + CoopPlugin.Instance.Campaign.Error);
        }
        /// <summary>
        /// Scores each unlocked fabric: 1000 for a colour match (or when the quest lists no
        /// colours), 1000 for a type match (or no types), plus weights of its matching tags, with
        /// ties going to the lower cost. A fabric matching colour only with tag weight 3 scores
        /// 1003 and beats a non-matching one with weight 50. First throws when nothing is unlocked.
        /// </summary>
        private static Fabric Material(QuestDefinition quest)
        {
            List<ColorType> colors = quest.GetQuestColors();
            List<FabricType> types = quest.GetQuestFabricTypes();
            return PlayerProgress.Current.unlockedFabrics
                .OrderByDescending(f => 1000 * (colors.Count == 0 || f.colors.Any(colors.Contains) ? 1 : 0) +
                    1000 * (types.Count == 0 || types.Contains(f.fabricType) ? 1 : 0) +
                    f.tagWeights.Where(t => quest.GetQuestTags().Contains(t.tag)).Sum(t => t.weight))
                .ThenBy(f => f.cost)
                .First();
        }

        /// <summary>
        /// Tries every legal combination of unlocked parts for the quest's best fabric and returns
        /// the highest-scoring one as a DesignSpec with lower-cased GUIDs and the quest giver's
        /// measurements.
        /// </summary>
        internal static DesignSpec Design(QuestDefinition quest)
        {
            PlayerProgress progress = PlayerProgress.Current;
            Fabric fabric = Material(quest);
            TagScoreRequirement[] requirements = quest.ActiveRequirements(progress).OfType<TagScoreRequirement>().ToArray();
            float best = float.NegativeInfinity;
            DesignSpec spec = null;
            // Pairing rules: the skirt type must equal the bodice's, a collar must be NoCollar or
            // match the bodice collar type, and sleeves must be NoSleeves, detached, or on a
            // bodice that uses sleeves.
            foreach (BodiceDefinition bodice in progress.unlockedPatterns.OfType<BodiceDefinition>())
            foreach (SkirtDefinition skirt in progress.unlockedPatterns.OfType<SkirtDefinition>().Where(s => s.skirtType == bodice.skirtType))
            foreach (CollarDefinition collar in progress.unlockedPatterns.OfType<CollarDefinition>()
                .Where(c => c == CollarDefinition.NoCollar || c.collarType == bodice.collarType))
            foreach (SleeveDefinition sleeve in progress.unlockedPatterns.OfType<SleeveDefinition>()
                .Where(s => s == SleeveDefinition.NoSleeves || bodice.usesSleeves || s.detached))
            {
                GarmentComponent[] parts = { skirt, collar, sleeve };
                if (parts.Any(p => bodice.excludedComponents.Contains(p))) continue;
                Dictionary<ItemTag, float> score = Dress.GetTagScoresForSketchbook(new List<Fabric> { fabric }, bodice, skirt, collar, sleeve);
                // Each tag score is capped at its target so surplus in one tag cannot hide a
                // shortfall in another; with target 5, a score of 8 adds 5 and a missing tag adds
                // 0.
                float value = requirements.Sum(r => score.ContainsKey(r.tag) ? Math.Min(score[r.tag], r.targetScore) : 0);
                // Every specific-garment requirement that one of the four chosen parts satisfies
                // adds a flat 100.
                foreach (SpecificGarmentRequirement r in quest.ActiveRequirements(progress).OfType<SpecificGarmentRequirement>())
                    if (new GarmentComponent[] { bodice, skirt, collar, sleeve }.Contains(r.requiredGarment)) value += 100;
                // Subtracts 0.0001 per panel in each part's first variation, so among otherwise
                // equal designs the one with fewer panels wins; 12 panels cost 0.0012.
                value -= (bodice.variations[0].panels.Count + skirt.variations[0].panels.Count +
                    collar.variations[0].panels.Count + sleeve.variations[0].panels.Count) * 0.0001f;
                // Strictly greater, so among exactly equal values the first combination enumerated
                // is kept.
                if (value > best)
                {
                    best = value;
                    Measurements m = quest.questGiverCharacter.measurements;
                    spec = new DesignSpec
                    {
                        Bodice = bodice.GUID.ToLowerInvariant(), Skirt = skirt.GUID.ToLowerInvariant(),
                        Collar = collar.GUID.ToLowerInvariant(), Sleeves = sleeve.GUID.ToLowerInvariant(),
                        Bust = m.bust, Waist = m.waist, Hips = m.hips
                    };
                }
            }
            // Reached only when no combination survives the pairing and exclusion filters.
            if (spec == null) throw new InvalidOperationException("No legal unlocked design found");
            Note("design", quest.name + "; " + fabric.name + "; native character fit; setup selection", best);
            return spec;
        }

        /// <summary>
        /// Runs on both peers for the current quest; check records pass or fail assertions, and
        /// step keeps each commission's handshake files apart.
        /// </summary>
        internal static IEnumerator Craft(CoopPlugin plugin, Action<bool, string> check, int step)
        {
            CampaignSession session = plugin.Campaign;
            // One hour of realtime for the whole commission; each Guard call compares against it.
            float Deadline = Time.realtimeSinceStartup + 3600;
            QuestDefinition quest = PlayerProgress.Current.CurrentQuestDefinition;
            Fabric material = Material(quest);
            // Buys 0.6 metres per panel, rounded up, with a floor of 4: 9 panels give ceil(5.4) =
            // 6, while 5 panels give 3 and are raised to 4.
            int meters = Math.Max(4, (int)Math.Ceiling(SingletonBehaviour<GameManager>.Instance.activeDress.PanelPieces.Count * 0.6f));
            // Only the host purchases; it waits for its own receipt to appear in the shared
            // session and fails on a receipt error.
            if (RuntimeCheck.Role == "host")
            {
                string purchase = session.Buy("fabric/" + material.GUID.ToLowerInvariant(), meters, null);
                while (!session.Current.Seen.Contains(purchase)) { Guard(Deadline); yield return null; }
                CampaignReceipt receipt = session.Current.Receipts.First(r => r.Id == purchase);
                if (receipt.Error != null) throw new InvalidOperationException("Native craft material purchase failed: " + receipt.Error);
            }
            // Both peers block until shared stock holds enough of that fabric, which is how the
            // client learns the purchase landed.
            while (!session.Current.Stock.Any(s => s.Key == "fabric/" + material.GUID.ToLowerInvariant() && s.Quantity >= meters)) { Guard(Deadline); yield return null; }

            plugin.Work.Profile.Navigate(GameManager.Scene.QuestInit);
            // Twelve frames pass before the scene's singletons are touched after navigation.
            for (int i = 0; i < 12; i++) yield return null;
            if (RuntimeCheck.Role == "host")
            {
                // Selection goes through the native inventory UI; the scene.IsValid filter drops
                // prefab assets that FindObjectsOfTypeAll also returns.
                SingletonBehaviour<SidebarInventory>.Instance.SelectFabricTab();
                SingletonBehaviour<SidebarInventory>.Instance.RefreshFabrics();
                InventoryItem fabricItem = Resources.FindObjectsOfTypeAll<InventoryItem>().FirstOrDefault(
                    i => i.gameObject.scene.IsValid() && i.FabricPiece != null && i.FabricPiece.fabric == material);
                if (fabricItem == null) throw new InvalidOperationException("Purchased fabric is missing from native inventory UI");
                SingletonBehaviour<CuttingRoom>.Instance.OnFabricSelected(fabricItem);
            }
            // nextWait limits the wait logs below to one line per 10 seconds across all three wait
            // loops.
            float nextWait = 0;
            // Waits until the shared table reports this fabric and no work is pending, so both
            // peers leave this loop with the same roll selected.
            while (plugin.Work.Current.Table.Fabric != material.GUID.ToLowerInvariant() || !plugin.Work.Idle)
            {
                if (Time.realtimeSinceStartup > nextWait)
                {
                    nextWait = Time.realtimeSinceStartup + 10;
                    Debug.Log("COOP_NATIVE_WAIT table=" + plugin.Work.Current.Table.Fabric + "/" + plugin.Work.Current.Table.Length + " want=" + material.GUID.ToLowerInvariant() + " idle=" + plugin.Work.Idle);
                }
                Guard(Deadline);
                yield return null;
            }
            Dress model = SingletonBehaviour<GameManager>.Instance.activeDress;
            // CuttingRoom invokes its layout pass from inside the fabric
            // unrolling coroutine. Wait for that native cycle before sharing
            // and placing the paper models.
            while (Math.Abs((float)AccessTools.Field(typeof(CuttingRoom), "_unrollCurrentExtent").GetValue(SingletonBehaviour<CuttingRoom>.Instance) -
                (float)AccessTools.Field(typeof(CuttingRoom), "_unrollTargetExtent").GetValue(SingletonBehaviour<CuttingRoom>.Instance)) > 0.005f)
            {
                if (Time.realtimeSinceStartup > nextWait)
                {
                    nextWait = Time.realtimeSinceStartup + 10;
                    Debug.Log("COOP_NATIVE_WAIT unroll current=" + AccessTools.Field(typeof(CuttingRoom), "_unrollCurrentExtent").GetValue(SingletonBehaviour<CuttingRoom>.Instance) +
                        " target=" + AccessTools.Field(typeof(CuttingRoom), "_unrollTargetExtent").GetValue(SingletonBehaviour<CuttingRoom>.Instance) +
                        " scene=" + SingletonBehaviour<GameManager>.Instance.CurrentScene);
                }
                Guard(Deadline);
                yield return null;
            }
            // The host returns every panel to the sidebar in one job that claims all panel
            // resources, then waits for that job to settle.
            if (RuntimeCheck.Role == "host")
            {
                plugin.Work.Begin("native-clear-table", model.PanelPieces.Select((p, i) => "panel/" + i).ToArray(), null,
                    () => { foreach (PatternPanel p in model.PanelPieces) SingletonBehaviour<SidebarInventory>.Instance.AddPattern(p, true); plugin.Work.End("native-clear-table"); });
                while (!plugin.Work.Idle) { Guard(Deadline); yield return null; }
            }
            // Both peers wait until shared layout shows no visible panel, so placement starts from
            // an empty table.
            while (plugin.Work.Current.Layout.Any(p => p.Visible))
            {
                if (Time.realtimeSinceStartup > nextWait)
                {
                    nextWait = Time.realtimeSinceStartup + 10;
                    Debug.Log("COOP_NATIVE_WAIT visible layout " + string.Join(",", plugin.Work.Current.Layout.Where(p => p.Visible).Select(p => p.Index.ToString()).ToArray()));
                }
                Guard(Deadline);
                yield return null;
            }
            Note("setup", "Native inventory commands parked unused paper; fabric rectangle " +
                AccessTools.Property(typeof(CuttingRoom), "FabricRect").GetValue(SingletonBehaviour<CuttingRoom>.Instance, null), model.PanelPieces.Count);
            // File handshake: each peer writes its own done file for this step and waits for the
            // other's, so neither starts cutting until both have finished setup.
            string other = RuntimeCheck.Role == "host" ? "client" : "host";
            File.WriteAllText(Path.Combine(Root, RuntimeCheck.Role + "-craft-setup-" + step + ".done"), "ok");
            while (!File.Exists(Path.Combine(Root, other + "-craft-setup-" + step + ".done"))) { Guard(Deadline); yield return null; }

            for (int i = 0; i < model.PanelPieces.Count; i++)
            {
                PatternPanel panel = model.PanelPieces[i];
                List<CutoutPatternPiece> pieces = (List<CutoutPatternPiece>)AccessTools.Field(typeof(CuttingRoom), "_cutOutPieces").GetValue(SingletonBehaviour<CuttingRoom>.Instance);
                IEnumerable<CutoutPatternPiece> active = pieces.Where(piece => piece.gameObject.activeInHierarchy);
                // Checked on every panel iteration, so a remote rebuild that swaps in cutouts from
                // another roll is caught.
                check(active.All(piece => piece.cutOutFrom.fabric == material), "Active cutout colliders belong to the selected roll, including after remote rebuilds");
                // Host handles even indices and client odd ones; with 5 panels the host cuts 0, 2
                // and 4 and the client 1 and 3.
                if (i % 2 == (RuntimeCheck.Role == "host" ? 0 : 1))
                {
                    bool positioned = false;
                    // Up to seven placement attempts; each one after the first pans the view right
                    // by 1.2 and waits 1.5 s of game time before searching again.
                    for (int shift = 0; shift < 7 && !positioned; shift++)
                    {
                        if (shift > 0)
                        {
                            SingletonBehaviour<CuttingRoom>.Instance.PanRight(1.2f);
                            float until = Time.time + 1.5f;
                            while (Time.time < until) { Guard(Deadline); yield return null; }
                        }
                        // positioned is captured by this job action, so the outer loop reads its
                        // result only after waiting for Work to go idle.
                        plugin.Work.Begin("native-layout", new[] { "panel/" + i }, panel, () =>
                        {
                            panel.ShowRepresentation3D(false, false, false);
                            // Rotating by minus the grain angle lays the ideal grain along world
                            // +x; a grain pointing straight up (90°) is turned by -90°. A
                            // near-zero vector skips rotation.
                            Vector3 worldGrain = panel.WorldObj.transform.TransformVector(panel.idealGrainDirection);
                            if (worldGrain.sqrMagnitude > 0.00001f)
                                panel.WorldObj.transform.rotation = Quaternion.AngleAxis(-Mathf.Atan2(worldGrain.y, worldGrain.x) * Mathf.Rad2Deg,
                                    Vector3.forward) * panel.WorldObj.transform.rotation;
                            Rect place = (Rect)AccessTools.Property(typeof(CuttingRoom), "FabricRect").GetValue(SingletonBehaviour<CuttingRoom>.Instance, null);
                            // Scans a 99 by 29 grid inside FabricRect, leaving out its lower and
                            // left edges, column by column, and keeps the first spot where the
                            // panel is in 3D and not overlapping.
                            for (int x = 1; x < 100 && !positioned; x++) for (int y = 1; y < 30 && !positioned; y++)
                            {
                                panel.WorldObj.transform.position = new Vector3(Mathf.Lerp(place.xMin, place.xMax, x / 100f), Mathf.Lerp(place.yMin, place.yMax, y / 30f), -0.01f);
                                // Colliders are synced and the panel's Update is invoked by hand
                                // so IsWorld3D and IsOverlapping are recomputed for the new pose
                                // inside this same frame.
                                Physics2D.SyncTransforms();
                                AccessTools.Method(typeof(PatternPanel), "Update").Invoke(panel, null);
                                positioned = panel.IsWorld3D && !panel.IsOverlapping;
                            }
                            plugin.Work.End("native-layout");
                        });
                        while (!plugin.Work.Idle) { Guard(Deadline); yield return null; }
                    }
                    // The message carries bounds and flags so a failed layout can be diagnosed
                    // from the log alone.
                    if (!positioned) throw new InvalidOperationException("No native-valid fabric position for panel " + i + "; bounds=" + AccessTools.Property(typeof(CuttingRoom), "FabricRect").GetValue(SingletonBehaviour<CuttingRoom>.Instance, null) + "; paper=" + panel.PatternCollider.bounds + "; world=" + panel.IsWorld3D + "; overlap=" + panel.IsOverlapping);

                    // From here the patched scissors read the stored mouse and released buttons
                    // until this panel's cut is confirmed.
                    driving = true;
                    sew = slower = false;
                    FabricScissors s = (FabricScissors)AccessTools.Field(typeof(CuttingRoom), "fabricScissors").GetValue(SingletonBehaviour<CuttingRoom>.Instance);
                    s.ActivateScissors(true);
                    Collider2D sc = (Collider2D)AccessTools.Field(typeof(FabricScissors), "scissorsCollider").GetValue(s);
                    float wait = Time.time + 2;
                    while (Time.time < wait)
                    {
                        // Aims at the collider point nearest its bounds centre, which is the
                        // centre itself when that lies inside the shape.
                        Vector3 target = panel.PatternCollider.ClosestPoint(panel.PatternCollider.bounds.center);
                        // Subtracting the collider's offset from the scissors pivot puts the
                        // cutting collider, not the pivot, on the target.
                        Vector3 currentArm = sc.bounds.center - s.transform.position;
                        target -= new Vector3(currentArm.x, currentArm.y, 0);
                        Camera cam = SingletonBehaviour<GameManager>.Instance.mainCamera;
                        // Depth from the camera to the scissors' drag plane, used so screen points
                        // map onto the plane the scissors move in.
                        float distance = -cam.transform.position.z - (float)AccessTools.Field(typeof(FabricScissors), "dragHeight").GetValue(s);
                        // o, dx and dy are the world images of the screen origin and its two axes;
                        // the target is solved as a·dx + b·dy by Cramer's rule, and the mouse is
                        // (a·width, b·height). With dx=(10,0), dy=(0,5) and r=(5,2.5), denom is
                        // 50, a=b=0.5, giving the screen centre.
                        Vector3 o = cam.ScreenToWorldPoint(new Vector3(0, 0, distance));
                        Vector3 dx = cam.ScreenToWorldPoint(new Vector3(Screen.width, 0, distance)) - o;
                        Vector3 dy = cam.ScreenToWorldPoint(new Vector3(0, Screen.height, distance)) - o;
                        Vector3 r = target - o;
                        float denom = dx.x * dy.y - dx.y * dy.x;
                        mouse = new Vector3((r.x * dy.y - r.y * dy.x) / denom * Screen.width,
                            (dx.x * r.y - dx.y * r.x) / denom * Screen.height, 0);
                        yield return null;
                    }
                    Note("scissors-target", "selected=" + s.Selected + "; mouse=" + mouse + "; paper=" + panel.PatternCollider.bounds + "; scissors=" + sc.bounds, i);
                    // The scissors' own hover field must name this panel, proving native
                    // hit-testing selected it from the redirected mouse.
                    check((PatternPanel)AccessTools.Field(typeof(FabricScissors), "_highlightedPiece").GetValue(s) == panel, "Native scissors hover selects the actual uncut panel");
                    // A synthetic left press, then release one frame later, at the same point the
                    // scissors already hover.
                    PointerEventData pointer = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = mouse };
                    s.OnPointerDown(pointer);
                    yield return null;
                    s.OnPointerUp(pointer);
                    // Waits until the shared payload marks this panel cut and Work is idle before
                    // handing the scissors back.
                    while (!DressWire.Decode(plugin.Work.Current.Payload).Panels[i].Cut || !plugin.Work.Idle) { Guard(Deadline); yield return null; }
                    s.ActivateScissors(false);
                    driving = false;
                }
                // Every peer waits for every panel, including those the other peer cuts, before
                // checking that the cut and fabric are mirrored locally.
                while (!DressWire.Decode(plugin.Work.Current.Payload).Panels[i].Cut) { Guard(Deadline); yield return null; }
                check(model.state.panelStates[i].hasBeenCut && model.state.panelStates[i].fabric == material,
                    "Native scissors completion and fabric reach both players for panel " + i);
            }

            plugin.Work.Profile.Navigate(GameManager.Scene.Mannequin);
            for (int i = 0; i < 10; i++) yield return null;
            for (int i = 0; i < model.PanelPieces.Count; i++)
            {
                // Same parity split as cutting; each peer places only its own panels but waits for
                // all of them.
                if (i % 2 == (RuntimeCheck.Role == "host" ? 0 : 1))
                {
                    PatternPanel panel = model.PanelPieces[i];
                    plugin.Work.Begin("native-placement", new[] { "panel/" + i }, panel, () =>
                    {
                        panel.ShowRepresentationMannequin(true);
                        plugin.Work.End("native-placement");
                    });
                    while (!plugin.Work.Idle) { Guard(Deadline); yield return null; }
                }
                while (!DressWire.Decode(plugin.Work.Current.Payload).Panels[i].Placed) { Guard(Deadline); yield return null; }
            }

            Note("setup", "Native placement commands; built-in sewing assist player option enabled", 0);
            // The previous assist setting is kept and restored once every seam is stitched.
            bool oldAssist = PlayerOptions.Current.sewingAssist;
            PlayerOptions.Current.sewingAssist = true;
            SewingController c = (SewingController)AccessTools.Field(typeof(MannequinScene), "sewingController").GetValue(SingletonBehaviour<MannequinScene>.Instance);
            // Snapshots the counters so the checks after sewing measure only this commission.
            int finishBefore = naturalFinishes, stitchBefore = stitches, overlapBefore = concurrentFrames;
            while (DressWire.Decode(plugin.Work.Current.Payload).Joins.Any(j => !j.Stitched))
            {
                Guard(Deadline);
                int index = -1;
                // Picks the first unstitched join none of whose seam resources, or the panels on
                // either side of those seams, is owned by anyone. Substring(5) drops the "seam/"
                // prefix, so "seam/3" reads topology entry 3.
                for (int i = 0; i < model.panelJoins.Count; i++) if (!DressWire.Decode(plugin.Work.Current.Payload).Joins[i].Stitched)
                    {
                        string[] all = plugin.Work.SewingResources(c, model.panelJoins[i]);
                        all = all.Concat(all.SelectMany(r =>
                        {
                            SeamTopology seam = plugin.Work.Current.Topology[int.Parse(r.Substring(5))];
                            return new[] { "panel/" + seam.A, "panel/" + seam.B };
                        })).ToArray();
                        if (!plugin.Work.Current.Parts.Any(p => all.Contains(p.Resource) && p.Owner != null)) { index = i; break; }
                    }
                // When every candidate is held, it yields a frame and rescans.
                if (index < 0) { yield return null; continue; }
                plugin.Work.Error = null;
                // Waits until either Work settles or the scene switches to Sewing; if Sewing was
                // not reached, the acquisition failed and the outer loop tries again.
                c.InitializeWith(model.panelJoins[index]);
                while (!plugin.Work.Idle && SingletonBehaviour<GameManager>.Instance.CurrentScene != GameManager.Scene.Sewing)
                {
                    Guard(Deadline);
                    yield return null;
                }
                if (SingletonBehaviour<GameManager>.Instance.CurrentScene != GameManager.Scene.Sewing)
                {
                    yield return null;
                    continue;
                }
                // Holds DownKey through slower until the speed setting drops to 0.2 or below, then
                // releases it and holds the sew button.
                driving = true;
                sew = false;
                slower = true;
                Note("seam-start", "Native controller acquired seam group beginning at " + index, stitches);
                SewingSpeedControl speed = (SewingSpeedControl)AccessTools.Field(typeof(SewingController), "speedControl").GetValue(c);
                while (speed.SpeedSetting > 0.2f) { Guard(Deadline); yield return null; }
                slower = false;
                sew = true;
                // A fixed point at 60% of width and half height stays in place for the whole seam.
                mouse = new Vector3(Screen.width * 0.6f, Screen.height * 0.5f, 0);
                // Each seam gets its own 300-second limit inside the overall deadline, plus a
                // progress note every 15 seconds.
                float seamDeadline = Time.realtimeSinceStartup + 300, progressNext = Time.realtimeSinceStartup + 15;
                while (SingletonBehaviour<GameManager>.Instance.CurrentScene == GameManager.Scene.Sewing && plugin.Work.HeldJobs > 0)
                {
                    Guard(Deadline);
                    if (Time.realtimeSinceStartup > seamDeadline)
                        throw new TimeoutException("Native seam did not finish; stitches=" + stitches + "; speed=" + speed.SpeedSetting);
                    if (Time.realtimeSinceStartup > progressNext)
                    {
                        Note("seam-progress", "Native stitching; speed=" + speed.SpeedSetting, stitches);
                        progressNext = Time.realtimeSinceStartup + 15;
                    }
                    // Two distinct owners of seam resources in one frame means both players are
                    // sewing separate groups at once, which counts one concurrent frame.
                    IEnumerable<string> owners = plugin.Work.Current.Parts.Where(p => p.Resource.StartsWith("seam/") && p.Owner != null).Select(p => p.Owner).Distinct();
                    if (owners.Count() == 2) concurrentFrames++;
                    yield return null;
                }
                // Releases every driven input and waits for pending work before picking the next
                // join.
                driving = sew = slower = false;
                while (!plugin.Work.Idle) { Guard(Deadline); yield return null; }
            }

            PlayerOptions.Current.sewingAssist = oldAssist;
            // Both deltas must grow: stitches produced while the sew button is held, and Finish
            // calls with a true argument.
            check(naturalFinishes > finishBefore && stitches > stitchBefore, "Sewing Update generated stitches and naturally finished groups without a completion call");
            check(concurrentFrames > overlapBefore, "Both players sew independent groups through native updates concurrently");
            Note("concurrent-sewing", quest.name + "; frames with two independent seam owners", concurrentFrames - overlapBefore);
            // The final note's value is the dress's quality score against the quest giver's
            // measurements.
            Note("craft-complete", quest.name + "; actual cuts=" + cuts + "; stitches=" + stitches + "; natural groups=" + naturalFinishes, model.GetQualityScore(quest.questGiverCharacter.measurements));
        }

        /// <summary>
        /// Notes every active requirement with its met flag and, where numeric, its current score,
        /// then asserts the dress satisfies the commission.
        /// </summary>
        internal static void RecordRequirements(Dress dress, QuestDefinition quest, Action<bool, string> check)
        {
            foreach (QuestRequirement requirement in quest.ActiveRequirements(PlayerProgress.Current))
                Note("requirement", quest.name + "; " + requirement.GetType().Name + "; " + requirement.GetSketchbookDisplayString() + "; met=" + requirement.IsMet(dress, quest),
                    requirement.HasNumericScore ? requirement.GetCurrentScore(dress, quest) : 0);
            check(dress.DoesDressSatisfyCommission(quest), "Native commission requirements pass using controller-produced cutting and sewing scores");
            // For the campaign's first quest it also notes whether the same dress would satisfy
            // the second one; this is informational only and asserts nothing.
            if (quest == SingletonBehaviour<GameManager>.Instance.ActiveCampaign.quests[0])
            {
                QuestDefinition next = SingletonBehaviour<GameManager>.Instance.ActiveCampaign.quests[1];
                Note("cross-check", "First completed outfit evaluated against " + next.name + "; accepted=" + dress.DoesDressSatisfyCommission(next), 0);
            }
            // Raises any audit error stored by the hooks at the very end, after all the
            // requirement notes have been written.
            if (auditError != null) throw new InvalidOperationException(auditError);
        }
    }
}
