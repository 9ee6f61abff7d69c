/*
 * Mirrors the partner's in-progress dress design into the local Sketchbook, measuring paper and
 * sizing gears, and publishes the local design in return, all from Tick. Each tick reads private
 * fields of those views through reflection and adopts any partner preview whose revision is new
 * and whose context string matches. It then turns the local state into pipe-joined snapshot
 * strings, and a snapshot that differs from the last one bumps a revision counter. Remembered
 * applied revisions and last snapshots together keep an adopted partner change from being counted
 * and echoed back as a local edit.
 */
using System;
using Framework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DressmakerCoop.Plugin
{
    // Live two-way previews for the Sketchbook, Measuring and sizing views, so the
    // partner sees the local designer's choices while they are being made.
    internal sealed class DesignSync
    {
        private readonly CoopPlugin plugin;
        /// <summary>
        /// Local revision counters. They stay 0 until the first real local change, and the partner
        /// ignores revisions of 0, so an untouched view is never pushed.
        /// </summary>
        private long draftRevision;
        private long measureRevision;
        /// <summary>
        /// Counts the times this side entered Sizing by itself. A new value tells the partner to
        /// follow into that scene.
        /// </summary>
        private long sizingVisit;
        private long sizingRevision;
        /// <summary>
        /// Last snapshot of each view, whether local or adopted. Null means no baseline yet, so the
        /// next reading only sets one and bumps nothing.
        /// </summary>
        private string lastDraft;
        private string lastMeasure;
        private string lastSizing;
        /// <summary>
        /// Rebuilt each tick from session id, epoch and quest. Partner values are adopted only when
        /// the partner's matching context is equal, so choices made for another quest or epoch are
        /// ignored.
        /// </summary>
        private string draftContext;
        private string measureContext;
        private bool wasSizing;
        /// <summary>
        /// Set when this side switched to Sizing to follow the partner, so that entry does not bump
        /// sizingVisit and bounce the visit back. It is cleared on the following tick.
        /// </summary>
        private bool followed;
        /// <summary>
        /// Real time before which gears are not read after entering Sizing.
        /// </summary>
        private float settledAt;

        /// <summary>
        /// Volatile, so any thread reading Outgoing sees the most recently assigned preview
        /// reference.
        /// </summary>
        private volatile DesignPreview outgoing;

        internal DesignPreview Outgoing => outgoing;

        // The partner revision last adopted, so each partner move is applied once.
        private long appliedDraft = -1;
        private long appliedMeasure = -1;
        private long appliedVisit = -1;
        private long appliedSizing = -1;

        internal DesignSync(CoopPlugin plugin) { this.plugin = plugin; }

        internal void Tick()
        {
            var session = plugin.Campaign;
            // With no usable session, a frozen session or busy work, nothing is adopted or
            // published, and clearing outgoing withdraws any earlier preview.
            if (!session.Active || session.Current == null || session.Frozen
                || plugin.Work.Profile.Busy || !GameManager.HasInstance)
            {
                outgoing = null;
                return;
            }
            var state = session.Current;
            // For example Id "c1", Epoch 2 and no active quest give "c1/2/".
            draftContext = state.Id + "/" + state.Epoch + "/" + (state.ActiveQuest ?? "");
            measureContext = state.Id + "/" + state.Epoch + "/" + (state.ProposedQuest ?? "");

            var remote = plugin.Cursors.PartnerSample?.Design;
            var book = Sketchbook.HasInstance ? Sketchbook.Instance : null;
            var paper = Paper();
            var sizing = GameManager.Instance.CurrentScene == GameManager.Scene.Sizing;
            // On entering Sizing, the baseline and the applied sizing revision are reset, so the
            // partner's current gear values are adopted again on every visit and the first local
            // reading only sets a baseline.
            if (sizing && !wasSizing)
            {
                if (!followed) sizingVisit++;
                // Gears are left unread for 0.3 s after entry.
                settledAt = Time.realtimeSinceStartup + 0.3f;
                lastSizing = null;
                appliedSizing = -1;
            }
            if (!sizing) lastSizing = null;
            wasSizing = sizing;
            followed = false;
            // Gears stay null outside Sizing and during the settle delay, which disables both
            // adopting and publishing gear values for that tick.
            var gears = sizing && Time.realtimeSinceStartup >= settledAt ? Gears() : null;

            try
            {
                // Follows the partner into Sizing only when they are there for the same draft,
                // their visit is new, and local work is idle, unfrozen and not busy.
                if (!sizing && remote != null && remote.InSizing && remote.DraftContext == draftContext
                    && remote.SizingVisit > 0 && remote.SizingVisit != appliedVisit
                    && plugin.Work.Idle && !plugin.Work.InputFrozen && state.Busy == null)
                {
                    if (state.Presentation == null || !state.Presentation.Active)
                    {
                        // The visit is recorded only when the switch really happens, so a visit
                        // held back by an active presentation is tried again on later ticks.
                        appliedVisit = remote.SizingVisit;
                        followed = true;
                        GameManager.Instance.SetScene(GameManager.Scene.Sizing, false);
                    }
                }

                if (gears != null && remote != null && remote.InSizing && remote.DraftContext == draftContext
                    && remote.SizingRevision > 0 && remote.SizingRevision != appliedSizing)
                {
                    appliedSizing = remote.SizingRevision;
                    ApplyGears(gears, remote);
                    // Taking the snapshot right after applying makes the adopted values the
                    // baseline, so they are not counted as a local change below.
                    lastSizing = Sizing(gears);
                }

                if (book != null && remote != null && remote.DraftContext == draftContext
                    && remote.DraftRevision > 0 && remote.DraftRevision != appliedDraft)
                {
                    appliedDraft = remote.DraftRevision;
                    // Rewriting an identical selection is skipped, which also skips ApplyDraft's
                    // follow-up calls.
                    if (DraftOf(remote) != Draft(book))
                    {
                        ApplyDraft(book, remote);
                    }

                    // The baseline is updated even when nothing was applied.
                    lastDraft = Draft(book);
                }

                if (paper != null && remote != null && remote.MeasureContext == measureContext
                    && remote.MeasureRevision > 0 && remote.MeasureRevision != appliedMeasure)
                {
                    appliedMeasure = remote.MeasureRevision;
                    ApplyMeasure(paper, remote);
                    lastMeasure = Measure(paper);
                }
            }
            catch (Exception ex)
            {
                // Because each applied revision is stored before applying, a revision that throws
                // is not tried again. The local preview is still built below.
                Debug.LogWarning("[DressmakerCoop] Could not show your partner's design choices: " + ex);
            }

            var localDraft = book == null ? null : Draft(book);
            var localMeasure = paper == null ? null : Measure(paper);
            if (localDraft != null && localDraft != lastDraft)
            {
                // The first reading only sets the baseline. For example, lastDraft null gives a
                // stored snapshot with revision still 0, and a later different selection gives
                // revision 1.
                if (lastDraft != null) draftRevision++;
                lastDraft = localDraft;
            }
            if (localMeasure != null && localMeasure != lastMeasure)
            {
                if (lastMeasure != null) measureRevision++;
                lastMeasure = localMeasure;
            }
            var localSizing = gears == null ? null : Sizing(gears);
            if (localSizing != null && localSizing != lastSizing)
            {
                if (lastSizing != null) sizingRevision++;
                lastSizing = localSizing;
            }

            var preview = new DesignPreview
            {
                DraftContext = draftContext, MeasureContext = measureContext,
                DraftRevision = draftRevision, MeasureRevision = measureRevision,
                SizingVisit = sizingVisit, SizingRevision = sizingRevision, InSizing = sizing,
            };
            // Gear fields keep their defaults when gears were not read this tick.
            if (gears != null)
            {
                preview.GearBust = GearValue(gears, 0);
                preview.GearWaist = GearValue(gears, 1);
                preview.GearHips = GearValue(gears, 2);
            }
            if (book != null)
            {
                preview.Bodice = Guid(Field(book, "_selectedBodice"));
                preview.Collar = Guid(Field(book, "_selectedCollar"));
                preview.Sleeves = Guid(Field(book, "_selectedSleeve"));
                preview.Skirt = Guid(Field(book, "_selectedSkirt"));
                preview.BodiceVariant = Variant(book, "Bodice");
                preview.CollarVariant = Variant(book, "Collar");
                preview.SleeveVariant = Variant(book, "Sleeve");
                preview.SkirtVariant = Variant(book, "Skirt");
            }
            if (paper != null)
            {
                preview.Bust = Size(paper, "_bustCm");
                preview.Waist = Size(paper, "_waistCm");
                preview.Hips = Size(paper, "_hipsCm");
                preview.HasBust = Flag(paper, "_bodyBustHasMeasurement");
                preview.HasWaist = Flag(paper, "_bodyWaistHasMeasurement");
                preview.HasHips = Flag(paper, "_bodyHipsHasMeasurement");
            }
            // A preview is published only when Valid accepts it. Otherwise the partner gets
            // nothing this tick.
            outgoing = preview.Valid() ? preview : null;
        }

        /// <summary>
        /// Follows GameManager.measuring, then personMeasurer, then paper, and returns null at the
        /// first missing link.
        /// </summary>
        private static MeasurePaper Paper()
        {
            var scene = AccessTools.Field(typeof(GameManager), "measuring")
                .GetValue(GameManager.Instance) as MeasuringScene;
            var measurer = scene == null ? null : AccessTools.Field(typeof(MeasuringScene), "personMeasurer")
                .GetValue(scene) as PersonMeasurer;
            return measurer == null
                ? null
                : AccessTools.Field(typeof(PersonMeasurer), "paper").GetValue(measurer) as MeasurePaper;
        }

        /// <summary>
        /// Snapshot of the four part GUIDs and four variant numbers. A missing part joins as an
        /// empty segment.
        /// </summary>
        private static string Draft(Sketchbook book)
        {
            return string.Join("|", Guid(Field(book, "_selectedBodice")), Guid(Field(book, "_selectedCollar")),
                Guid(Field(book, "_selectedSleeve")), Guid(Field(book, "_selectedSkirt")),
                Variant(book, "Bodice"), Variant(book, "Collar"), Variant(book, "Sleeve"), Variant(book, "Skirt"));
        }

        /// <summary>
        /// Uses the same order as Draft, so a partner preview and the local book compare as plain
        /// strings.
        /// </summary>
        private static string DraftOf(DesignPreview p)
        {
            return string.Join("|", p.Bodice, p.Collar, p.Sleeves, p.Skirt,
                p.BodiceVariant, p.CollarVariant, p.SleeveVariant, p.SkirtVariant);
        }

        private static string Measure(MeasurePaper paper)
        {
            // "R" formatting makes any change in a float change the snapshot.
            return string.Join("|", Size(paper, "_bustCm").ToString("R"), Size(paper, "_waistCm").ToString("R"),
                Size(paper, "_hipsCm").ToString("R"), Flag(paper, "_bodyBustHasMeasurement"),
                Flag(paper, "_bodyWaistHasMeasurement"), Flag(paper, "_bodyHipsHasMeasurement"));
        }

        /// <summary>
        /// Order matches the variants array in ApplyDraft and builds the "_selected…Variant" field
        /// names.
        /// </summary>
        private static readonly string[] Parts = { "Bodice", "Collar", "Sleeve", "Skirt" };

        // Repoints the book's selection and sets the part label by hand.
        private static void ApplyDraft(Sketchbook book, DesignPreview p)
        {
            // Bodice and skirt must resolve to their types, otherwise the book is left untouched.
            if (!(Lookup(p.Bodice) is BodiceDefinition bodice) || !(Lookup(p.Skirt) is SkirtDefinition skirt))
            {
                return;
            }
            AccessTools.Field(typeof(Sketchbook), "_selectedBodice").SetValue(book, bodice);
            // Collar and sleeve may be absent. The "as" cast stores null when the GUID does not
            // resolve.
            AccessTools.Field(typeof(Sketchbook), "_selectedCollar").SetValue(book, Lookup(p.Collar) as CollarDefinition);
            AccessTools.Field(typeof(Sketchbook), "_selectedSleeve").SetValue(book, Lookup(p.Sleeves) as SleeveDefinition);
            AccessTools.Field(typeof(Sketchbook), "_selectedSkirt").SetValue(book, skirt);
            var variants = new[] { p.BodiceVariant, p.CollarVariant, p.SleeveVariant, p.SkirtVariant };
            for (var i = 0; i < Parts.Length; i++)
            {
                AccessTools.Field(typeof(Sketchbook), "_selected" + Parts[i] + "Variant").SetValue(book, variants[i]);
            }
            if (AccessTools.Field(typeof(Sketchbook), "bodiceName").GetValue(book) is TMP_Text label)
            {
                label.text = bodice.PrettyName;
            }
            // These calls run only after every field is set, so they see the complete new
            // selection.
            AccessTools.Method(typeof(Sketchbook), "CheckCollarsAndSleeves").Invoke(book, null);
            (AccessTools.Field(typeof(Sketchbook), "OnItemCycled").GetValue(book) as Action)?.Invoke();
            AccessTools.Method(typeof(Sketchbook), "SavePreviewToQuestState").Invoke(book, null);
        }

        /// <summary>
        /// Sets only measurements the partner has, and only when the local one is missing or
        /// differs exactly. A measurement the partner lacks is never cleared locally.
        /// </summary>
        private static void ApplyMeasure(MeasurePaper paper, DesignPreview p)
        {
            if (p.HasBust && (!Flag(paper, "_bodyBustHasMeasurement") || Size(paper, "_bustCm") != p.Bust))
            {
                paper.SetBustMeasurement(p.Bust);
            }
            if (p.HasWaist && (!Flag(paper, "_bodyWaistHasMeasurement") || Size(paper, "_waistCm") != p.Waist))
            {
                paper.SetWaistMeasurement(p.Waist);
            }
            if (p.HasHips && (!Flag(paper, "_bodyHipsHasMeasurement") || Size(paper, "_hipsCm") != p.Hips))
            {
                paper.SetHipsMeasurement(p.Hips);
            }
        }

        private static Gear[] Gears()
        {
            var scene = AccessTools.Field(typeof(GameManager), "measuring")
                .GetValue(GameManager.Instance) as MeasuringScene;
            var gears = scene == null ? null : AccessTools.Field(typeof(MeasuringScene), "gears").GetValue(scene) as Gear[];
            // Returns null for a missing or empty array, so a non-null result always has at least
            // one gear.
            return gears != null && gears.Length != 0 ? gears : null;
        }

        /// <summary>
        /// Convert handles the boxed enum value of bodyPart.
        /// </summary>
        private static int Part(Gear gear) =>
            Convert.ToInt32(AccessTools.Field(typeof(Gear), "bodyPart").GetValue(gear));

        /// <summary>
        /// Part 0, 1 and 2 feed bust, waist and hips. The first matching gear wins, its value is
        /// clamped to 0..1, and it gives 0 when no gear has the part.
        /// </summary>
        private static float GearValue(Gear[] gears, int part)
        {
            foreach (var gear in gears)
            {
                if (gear != null && Part(gear) == part)
                {
                    return Mathf.Clamp01((float)AccessTools.Field(typeof(Gear), "_value").GetValue(gear));
                }
            }
            return 0f;
        }

        private static string Sizing(Gear[] gears)
        {
            return GearValue(gears, 0).ToString("R") + "|" + GearValue(gears, 1).ToString("R") + "|"
                + GearValue(gears, 2).ToString("R");
        }

        private static void ApplyGears(Gear[] gears, DesignPreview p)
        {
            var values = new[] { p.GearBust, p.GearWaist, p.GearHips };
            foreach (var gear in gears)
            {
                // A gear the local player is dragging is skipped, so local input takes precedence
                // over the partner's value.
                if (gear == null || (bool)AccessTools.Field(typeof(Gear), "_isDragging").GetValue(gear))
                {
                    continue;
                }
                var part = Part(gear);
                // Guards the index into the three-element values array.
                if (part < 0 || part > 2)
                {
                    continue;
                }
                var current = (float)AccessTools.Field(typeof(Gear), "_value").GetValue(gear);
                // Differences under 1e-5 are ignored. For example, 0.5 against 0.500004 is left
                // alone. The negated form also treats NaN as different.
                if (!(Math.Abs(current - values[part]) < 1e-5f))
                {
                    AccessTools.Method(typeof(Gear), "ApplyValue").Invoke(gear, new object[] { values[part] });
                }
            }
        }

        private static object Field(Sketchbook book, string name) => AccessTools.Field(typeof(Sketchbook), name).GetValue(book);
        private static int Variant(Sketchbook book, string part) =>
            (int)AccessTools.Field(typeof(Sketchbook), "_selected" + part + "Variant").GetValue(book);
        private static float Size(MeasurePaper paper, string name) =>
            (float)AccessTools.Field(typeof(MeasurePaper), name).GetValue(paper);
        private static bool Flag(MeasurePaper paper, string name) =>
            (bool)AccessTools.Field(typeof(MeasurePaper), name).GetValue(paper);
        /// <summary>
        /// The second test uses Unity's null check, so a destroyed asset also gives null.
        /// </summary>
        private static string Guid(object asset) => asset is ScriptableEnum e && e != null ? e.GUID.ToLowerInvariant() : null;
        /// <summary>
        /// Null or empty GUIDs give null without a lookup.
        /// </summary>
        private static object Lookup(string guid) => string.IsNullOrEmpty(guid) ? null : ScriptableEnum.GetValueFromGUID(guid);
    }
}
