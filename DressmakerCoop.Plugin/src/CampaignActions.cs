/*
 * Drives a shared dressmaking campaign from two sides. On the host, Execute runs validated shared
 * actions against the game's own managers, and Publish repeatedly snapshots the on-screen dialogue
 * or reward modal into a CampaignPresentation, applies the first queued guest control and sends
 * the snapshot on. On a guest, DrawWindow renders that snapshot with IMGUI, and Control sends one
 * choice back at a time. A shared revision counter ties these together: LineStarted and modal
 * changes bump it, controls are applied only when their revision matches, and AdvanceDialogue
 * records it so DialogueClick and NewspaperClick can synthesize clicks until the next line starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DressmakerCoop.Core;
using Framework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DressmakerCoop.Plugin
{
    static class CampaignActions
    {
        /// <summary>
        /// version is the presentation revision, raised on each new line and each change of modal
        /// set; continueFor holds the revision at which a continue was requested, or -1 when none
        /// is pending.
        /// </summary>
        static long version, continueFor = -1;
        /// <summary>
        /// Real-time moment before which Publish returns at once; it sets the publishing rate.
        /// </summary>
        static float publishAt;
        /// <summary>
        /// lastPresentation is the base64 snapshot last acknowledged by a send; controlPending is
        /// the request id of the guest's in-flight control, or null; modalSignature identifies the
        /// current set of modal buttons.
        /// </summary>
        static string lastPresentation, controlPending, modalSignature = "";
        /// <summary>
        /// True from the moment a presentation is sent until its reply arrives, so sends never
        /// overlap.
        /// </summary>
        static bool publishing;
        /// <summary>
        /// Real-time moment of the next diagnostic log line, logged at most once every 10 seconds.
        /// </summary>
        static float diagnosticAt;
        /// <summary>
        /// Screen area of the guest's conversation window for the current frame, or an empty Rect
        /// when none is drawn.
        /// </summary>
        internal static Rect ConversationRect;

        /// <summary>
        /// Reports a left click for dialogue input. A real held mouse button always counts. On the
        /// host, while a continue is pending for the current revision, it also reports the frames
        /// chosen by ClickPulse, and it keeps doing so until LineStarted moves version past
        /// continueFor.
        /// </summary>
        internal static bool DialogueClick()
        {
            var campaign = CoopPlugin.Instance == null ? null : CoopPlugin.Instance.Campaign;
            if (InputReader.LeftMouse)
                return true;
            return campaign?.Active == true && campaign.IsHost &&
                campaign.Processing && continueFor == version &&
                ClickPulse();
        }

        /// <summary>
        /// Same as DialogueClick but for the newspaper, using the button-down edge. A synthetic
        /// click is consumed once: continueFor is reset to -1, so one continue request turns a page
        /// only once.
        /// </summary>
        internal static bool NewspaperClick()
        {
            var campaign = CoopPlugin.Instance == null ? null : CoopPlugin.Instance.Campaign;
            if (InputReader.LeftMouseDown)
                return true;
            if (campaign?.Active == true && campaign.IsHost && campaign.Processing &&
                continueFor == version && ClickPulse()) {
                continueFor = -1;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Chooses which frames carry a synthetic click. In the fast runtime mode every even frame
        /// fires; otherwise frames with frameCount % 6 of 0 or 1 fire, for example frames 12 and 13
        /// but not 14 through 17. Frames without a click between pulses let the input read as
        /// separate presses.
        /// </summary>
        static bool ClickPulse() => RuntimeCheck.Enabled &&
            (CampaignRuntime.FullStory || NativeCrafting.Enabled)
                ? Time.frameCount % 2 == 0 :
                Time.frameCount % 6 < 2;

        /// <summary>
        /// Called when a dialogue line starts. It invalidates any pending continue and any control
        /// aimed at the previous revision.
        /// </summary>
        internal static void LineStarted() => version++;

        /// <summary>
        /// Desk and Photo read private GameManager fields through reflection, so the field names
        /// must match the game's.
        /// </summary>
        internal static FrontDesk Desk() => (FrontDesk)AccessTools.Field(
            typeof(GameManager), "frontDesk").GetValue(GameManager.Instance);
        internal static PhotoScene Photo() => (PhotoScene)AccessTools.Field(
            typeof(GameManager), "photoScene").GetValue(GameManager.Instance);

        /// <summary>
        /// Returns the front desk to idle. It stops the presentation coroutine before nulling its
        /// handle, clears the bell, request and gossip flags, empties the progress-change queue
        /// through its own Clear method, clears the submitted flag and stops any running dialogue.
        /// </summary>
        internal static void ResetDesk()
        {
            var desk = Desk();
            var loop = AccessTools.Field(typeof(FrontDesk), "_presentationLoop");
            if (loop.GetValue(desk) is Coroutine c) desk.StopCoroutine(c);
            loop.SetValue(desk, null);
            AccessTools.Field(typeof(FrontDesk), "_bellRung").SetValue(desk, false);
            AccessTools.Field(typeof(FrontDesk), "_requestedQuest").SetValue(desk, null);
            AccessTools.Field(typeof(FrontDesk), "_requestedGossipReport")
                .SetValue(desk, null);
            var queue = AccessTools.Field(typeof(FrontDesk), "_progressChanges")
                .GetValue(desk);
            AccessTools.Method(queue.GetType(), "Clear").Invoke(queue, null);
            GameManager.Instance.commissionSubmitted = false;
            var dialogue = (Yarn.Unity.DialogueRunner)AccessTools.Field(
                typeof(FrontDesk), "dialogueRunner").GetValue(desk);
            if (dialogue.IsDialogueRunning) dialogue.Stop();
        }

        /// <summary>
        /// Performs one shared action and then waits for the game to settle. Because this is an
        /// iterator, none of the checks run until the coroutine is first advanced, and every
        /// validation failure surfaces there as an InvalidOperationException. The Epoch check
        /// rejects intents built against an older shared commission before finance and dress state
        /// are synchronised.
        /// </summary>
        internal static IEnumerator Execute(CampaignSession campaign, Workbench work,
                                            CampaignIntent intent)
        {
            if (intent.Epoch != campaign.Current.Epoch)
                throw new InvalidOperationException(
                    "The shared commission changed; try again");
            CampaignCodec.ApplyFinance(PlayerProgress.Current, campaign.Current,
                new Dictionary<string, float>(), work);
            if (work.Current != null) work.SyncCampaignDress();
            var manager = GameManager.Instance;
            // Submitting or finishing must target the commission that is active right now, so an
            // intent from before a commission switch is refused.
            if ((intent.Action == "submit" || intent.Action == "finish") &&
                intent.Asset != campaign.Current.ActiveQuest)
                throw new InvalidOperationException(
                    "The selected commission changed");
            // Dispatching stays true only while the game method runs, and the finally clears it
            // even when validation throws.
            campaign.Dispatching = true;
            try {
            if (intent.Action == "select") {
                // The index must be in range, and the commission at that index must carry the
                // expected lowercased GUID, so a reordered list cannot switch to the wrong
                // commission.
                if (intent.Index < 0 ||
                    intent.Index >= PlayerProgress.Current.activeCommissions.Count ||
                    PlayerProgress.Current.activeCommissions[intent.Index].questDefinition
                        .GUID.ToLowerInvariant() != intent.Asset)
                    throw new InvalidOperationException("Commission is unavailable");
                PlayerProgress.Current.SwitchActiveCommission(intent.Index);
            } else if (intent.Action == "free") {
                SingletonBehaviour<Sketchbook>.Instance
                    .CreateNewNonCommissionedQuest();
            } else if (intent.Action == "design") {
                Draft(intent.Design);
            } else if (intent.Action == "measure") {
                var character = ScriptableEnum.GetValueFromGUID(intent.Asset)
                    as CharacterDefinition;
                if (character == null || intent.Design == null)
                    throw new InvalidOperationException("Invalid measurements");
                // Character measurements may be anywhere from 0 to 300 inclusive; NaN and infinity
                // are refused.
                float[] values = new[] {
                    intent.Design.Bust, intent.Design.Waist, intent.Design.Hips };
                foreach (float value in values) if (float.IsNaN(value) ||
                    float.IsInfinity(value) || value < 0 || value > 300)
                    throw new InvalidOperationException(
                        "Invalid character measurements");
                PlayerProgress.Current.UpdateCharacterMeasurements(character,
                    intent.Design.Bust, intent.Design.Waist, intent.Design.Hips);
            } else if (intent.Action == "accept") {
                // Accepting needs the offer that is proposed right now and measurements strictly
                // above 0 and at most 300, so an unmeasured (zero) value blocks acceptance.
                if (intent.Asset == null || intent.Asset != campaign.Current.ProposedQuest ||
                    intent.Design == null) throw new InvalidOperationException(
                        "This customer offer has changed");
                float[] measured = new[] { intent.Design.Bust, intent.Design.Waist,
                    intent.Design.Hips };
                foreach (float value in measured) if (float.IsNaN(value) ||
                    float.IsInfinity(value) || value <= 0 || value > 300)
                    throw new InvalidOperationException(
                        "Measure the customer before accepting the commission");
                // Sets the proposed quest and opens the measuring scene before reading its paper,
                // because the active measurer comes from that scene; the three values are then
                // written and confirmed as if entered by hand.
                AccessTools.Field(typeof(GameManager), "proposedQuest")
                    .SetValue(manager, ScriptableEnum.GetValueFromGUID(intent.Asset));
                manager.SetSceneMeasuring();
                var scene = (MeasuringScene)AccessTools.Field(typeof(GameManager), "measuring")
                    .GetValue(manager);
                var paper = (MeasurePaper)AccessTools.Field(typeof(PersonMeasurer), "paper")
                    .GetValue(scene.ActiveMeasurer);
                paper.SetBustMeasurement(intent.Design.Bust);
                paper.SetWaistMeasurement(intent.Design.Waist);
                paper.SetHipsMeasurement(intent.Design.Hips);
                paper.ConfirmBodyMeasurement();
            } else if (intent.Action == "finish") {
                RequireComplete();
                SingletonBehaviour<MannequinScene>.Instance.FinishDress();
            } else if (intent.Action == "continue") {
                // Only a finished dress can be reopened for work.
                if (GameManager.Instance.activeDress == null ||
                    !GameManager.Instance.activeDress.state.finished)
                    throw new InvalidOperationException(
                        "This dress is already being worked on");
                Photo().ContinueWorking();
            } else if (intent.Action == "submit") {
                RequireComplete();
                manager.SubmitCommission(CampaignRuntime.StoryOutcome());
            } else if (intent.Action == "sell") {
                RequireComplete();
                // Selling is allowed only for the repeating off-the-rack quest.
                if (PlayerProgress.Current.CurrentQuestDefinition !=
                    QuestDefinition.RepeatingQuest)
                    throw new InvalidOperationException(
                        "Only an off-the-rack dress can be sold");
                AccessTools.Method(typeof(PhotoScene), "ConfirmSell")
                    .Invoke(Photo(), null);
            } else if (intent.Action == "gift") {
                RequireComplete();
                var gift = ScriptableEnum.GetValueFromGUID(intent.Asset) as QuestDefinition;
                if (gift == null || !gift.IsGiftQuest())
                    throw new InvalidOperationException("Invalid gift recipient");
                AccessTools.Method(typeof(PhotoScene), "OnGiftCharacterSelected")
                    .Invoke(Photo(), new object[] { gift });
            } else if (intent.Action == "bell") {
                manager.SetSceneFrontDesk();
            } else throw new InvalidOperationException("Unknown shared action");
            } finally {
                campaign.Dispatching = false;
            }
            // For the bell, two frames pass so the front-desk scene can come up. The bell's
            // FlashButton is enabled before RingBell runs, again under Dispatching.
            if (intent.Action == "bell") {
                yield return null;
                yield return null;
                var button = (Button)AccessTools.Field(typeof(FrontDesk), "bellButton")
                    .GetValue(Desk());
                button.GetComponent<FlashButton>().enabled = true;
                campaign.Dispatching = true;
                try { Desk().RingBell(); } finally { campaign.Dispatching = false; }
            }
            // Conversation-producing actions wait until both the desk presentation and its
            // dialogue have been idle for 5 polls in a row, 0.1 s apart, about half a second. Any
            // activity resets the count to 0. After 900 real seconds a TimeoutException is thrown.
            if (intent.Action == "bell" || intent.Action == "submit" ||
                intent.Action == "gift") {
                float timeout = Time.realtimeSinceStartup + 900;
                int quiet = 0;
                while (quiet < 5) {
                    var runner = (Yarn.Unity.DialogueRunner)
                        AccessTools.Field(typeof(FrontDesk), "dialogueRunner")
                        .GetValue(Desk());
                    quiet = !Desk().IsPresenting && !runner.IsDialogueRunning
                        ? quiet + 1 : 0;
                    if (Time.realtimeSinceStartup > timeout)
                        throw new TimeoutException("Shared conversation timed out");
                    yield return new WaitForSecondsRealtime(0.1f);
                }
            } else {
                yield return null;
                yield return null;
            }
            // Runs only after the action and its wait finish; tutorial buttons are re-enabled when
            // a tutorial manager exists.
            if (SingletonBehaviour<TutorialManager>.HasInstance)
                SingletonBehaviour<TutorialManager>.Instance.EnableAllButtons(true);
        }

        /// <summary>
        /// Throws unless an active dress exists with every panel cut and placed on the mannequin
        /// and every join stitched. A dress with no panels or joins passes, since Any is then
        /// false.
        /// </summary>
        static void RequireComplete()
        {
            var dress = GameManager.Instance.activeDress;
            if (dress == null || dress.state.panelStates.Any(
                    p => !p.hasBeenCut || !p.placedOnMannequin) ||
                dress.state.joinStates.Any(j => !j.hasBeenStitched))
                throw new InvalidOperationException(
                    "Finish cutting, placing and sewing the dress first");
        }

        /// <summary>
        /// Builds the dress from a shared design. Measurements here are on the mannequin's 0 to 1
        /// scale, unlike the 0 to 300 values used for characters. All slots are checked and written
        /// before CheckCollarsAndSleeves and SpawnPatterns run, so those methods see the complete
        /// selection.
        /// </summary>
        static void Draft(DesignSpec design)
        {
            if (design == null || PlayerProgress.Current.currentQuestState == null)
                throw new InvalidOperationException("Select a shared commission first");
            foreach (float value in new[] { design.Bust, design.Waist, design.Hips })
                if (float.IsNaN(value) || float.IsInfinity(value) ||
                    value < 0 || value > 1)
                    throw new InvalidOperationException(
                        "Measurements are outside the mannequin range");
            var sketchbook = SingletonBehaviour<Sketchbook>.Instance;
            // The three arrays are parallel: index 0 is bodice, 1 skirt, 2 collar, 3 sleeves.
            // Entries in fields are suffixes of the Sketchbook's private "_selected" fields.
            string[] fields = { "Bodice", "Skirt", "Collar", "Sleeve" };
            string[] guids = { design.Bodice, design.Skirt, design.Collar, design.Sleeves };
            int[] variants = { design.BodiceVariant, design.SkirtVariant,
                               design.CollarVariant, design.SleeveVariant };
            for (int i = 0; i < fields.Length; i++) {
                var garment = guids[i] == null ? null
                    : ScriptableEnum.GetValueFromGUID(guids[i]) as GarmentComponent;
                // Bodice and skirt (i < 2) are mandatory. A missing collar or sleeve is written as
                // null, which clears that slot.
                if (garment == null && i < 2)
                    throw new InvalidOperationException("A bodice and skirt are required");
                // A garment is accepted only when the player has unlocked it and the variant index
                // lies inside its variations list.
                if (garment != null && (
                    !PlayerProgress.Current.unlockedPatterns.Contains(garment) ||
                    variants[i] < 0 || variants[i] >= garment.variations.Count))
                    throw new InvalidOperationException(
                        "That pattern or variant is unavailable");
                AccessTools.Field(typeof(Sketchbook), "_selected" + fields[i])
                    .SetValue(sketchbook, garment);
                AccessTools.Field(typeof(Sketchbook), "_selected" + fields[i] + "Variant")
                    .SetValue(sketchbook, variants[i]);
            }
            AccessTools.Method(typeof(Sketchbook), "CheckCollarsAndSleeves")
                .Invoke(sketchbook, null);
            AccessTools.Method(typeof(Sketchbook), "SpawnPatterns").Invoke(sketchbook,
                new object[] { new Measurements {
                    bust = design.Bust, waist = design.Waist, hips = design.Hips } });
            // Links the new dress state to the current quest so the quest refers to the spawned
            // dress.
            PlayerProgress.Current.currentQuestState.dress =
                GameManager.Instance.activeDress.state;
        }

        /// <summary>
        /// Host-side publishing step, throttled to one pass every 25 ms in the fast mode or 100 ms
        /// otherwise, and skipped while a previous send awaits its reply. It captures the visible
        /// conversation, lets an open reward or newspaper modal replace it, applies at most one
        /// guest control, and sends only when something changed or a control needs answering.
        /// </summary>
        internal static void Publish(CampaignSession campaign)
        {
            if (publishing || Time.realtimeSinceStartup < publishAt) return;
            publishAt = Time.realtimeSinceStartup +
                (RuntimeCheck.Enabled && (CampaignRuntime.FullStory ||
                                          NativeCrafting.Enabled)
                    ? 0.025f : 0.1f);
            var presenter = (DialoguePresenter)AccessTools.Field(
                typeof(FrontDesk), "dialoguePresenter").GetValue(Desk());
            var newspaper = ActiveNewspaper();
            // While a newspaper is running its own dialogue, that presenter is read instead of the
            // desk's; Modal below is true exactly in that case.
            if (newspaper != null && ((Yarn.Unity.DialogueRunner)AccessTools.Field(
                    typeof(GossipReport), "dialogueRunner").GetValue(newspaper))
                        .IsDialogueRunning)
                presenter = (DialoguePresenter)AccessTools.Field(
                    typeof(GossipReport), "dialoguePresenter").GetValue(newspaper);
            // Only choice buttons that are active and interactable count, so option indexes match
            // what a player could click.
            var buttons = ((List<Button>)AccessTools.Field(typeof(DialoguePresenter),
                "activeChoiceButtons").GetValue(presenter))
                .Where(b => b != null && b.gameObject.activeInHierarchy &&
                    b.interactable).ToList();
            var text = (TMP_Text)AccessTools.Field(typeof(DialoguePresenter), "dialogueText")
                .GetValue(presenter);
            var nameText = (TMP_Text)AccessTools.Field(typeof(DialoguePresenter), "nameText")
                .GetValue(presenter);
            var p = new CampaignPresentation {
                Active = Desk().IsPresenting, Revision = version, Text = text.text,
                Speaker = nameText.text, Options = buttons.Select(b =>
                    b.GetComponentInChildren<TMP_Text>().text).ToList() };
            var character = (CharacterDefinition)AccessTools.Field(
                typeof(DialoguePresenter), "currentCharacter").GetValue(presenter);
            var image = (Image)AccessTools.Field(
                typeof(DialoguePresenter), "characterSprite").GetValue(presenter);
            p.Character = character == null ? null : character.GUID.ToLowerInvariant();
            p.Portrait = GuestConversation.PortraitOf(character,
                image == null ? null : image.sprite);
            p.Shown = image != null && image.isActiveAndEnabled && image.color.a > 0.5f;
            p.Modal = presenter != (DialoguePresenter)AccessTools.Field(
                typeof(FrontDesk), "dialoguePresenter").GetValue(Desk());
            string modalText, modalContext;
            var modalButtons = ModalButtons(out modalText, out modalContext);
            // The key lists each modal button's instance id, or "read" for the null placeholder,
            // plus the owning objects. For example, one newspaper with a continue button could
            // give "read/123/GossipReport456". Any change bumps version, so controls aimed at an
            // earlier modal no longer match.
            string modalKey = string.Join("/", modalButtons.Select(b =>
                b == null ? "read" : b.GetInstanceID().ToString())) + modalContext;
            if (modalKey != modalSignature) {
                modalSignature = modalKey;
                version++;
            }
            // Open modals take priority over the conversation, and their buttons become the option
            // list that guest indexes refer to.
            if (modalButtons.Count > 0) {
                buttons = modalButtons;
                p.Active = true;
                p.Modal = true;
                p.Speaker = "Shared boutique";
                p.Text = modalText;
                p.Options = modalButtons.Select(ButtonLabel).ToList();
            }
            p.Revision = version;
            if (RuntimeCheck.Enabled && Time.realtimeSinceStartup > diagnosticAt) {
                diagnosticAt = Time.realtimeSinceStartup + 10;
                var runner = (Yarn.Unity.DialogueRunner)AccessTools.Field(
                    typeof(FrontDesk), "dialogueRunner").GetValue(Desk());
                UnityEngine.Debug.Log("COOP_CONVERSATION active=" + p.Active +
                    " yarn=" + runner.IsDialogueRunning +
                    " revision=" + version + " options=" + string.Join("|",
                        p.Options.ToArray()) + " text=" + p.Text + " controls=" +
                        campaign.Current.Controls.Count);
            }
            // Only the first queued control is considered, and it acts only when aimed at the
            // current revision. A null entry in buttons is the "Continue reading" placeholder and
            // advances dialogue instead of clicking.
            var intent = campaign.Current.Controls.FirstOrDefault();
            if (intent != null && intent.PresentationRevision == version) {
                if (intent.Action == "option" && intent.Index >= 0 &&
                    intent.Index < buttons.Count) {
                    if (buttons[intent.Index] == null) AdvanceDialogue();
                    else buttons[intent.Index].onClick.Invoke();
                } else if (intent.Action == "continue") {
                    AdvanceDialogue();
                }
            }
            // The base64 JSON snapshot is the change test. An unchanged presentation is still sent
            // when a control is queued, with that control's id as Target. lastPresentation is
            // stored only on a successful reply, so a failed send is retried on a later pass.
            var signature = Convert.ToBase64String(Json.Encode(p));
            if (signature == lastPresentation && intent == null) return;
            publishing = true;
            campaign.Send(new Message { Kind = "campaign_present", Presentation = p,
                Target = intent?.Id },
                r => { publishing = false; if (r.Ok) lastPresentation = signature; });
        }

        /// <summary>
        /// Guest-side request to act on the shared conversation. Only one control is in flight at a
        /// time; further calls are ignored until the reply clears controlPending. The current
        /// presentation revision is attached so the host can match it.
        /// </summary>
        internal static void Control(CampaignSession campaign, string action, int index = 0)
        {
            if (campaign.Current == null || controlPending != null) return;
            controlPending = Guid.NewGuid().ToString("N");
            campaign.Send(new Message { Kind = "campaign_control", RequestId = controlPending,
                Revision = campaign.Current.Presentation.Revision,
                Action = action, Index = index },
                r => { controlPending = null; campaign.ResultError(r); });
        }

        /// <summary>
        /// Collects clickable buttons of open reward, unlock, knighthood and newspaper screens,
        /// along with their visible text and an identity string. FindObjectsOfTypeAll also returns
        /// inactive and asset objects, so objects outside a valid scene or inactive in the
        /// hierarchy are skipped. A knighthood screen must be open, and a newspaper must have a
        /// definition and must not be running dialogue, since that case is handled through its
        /// presenter in Publish.
        /// </summary>
        static List<Button> ModalButtons(out string text, out string context)
        {
            var buttons = new List<Button>();
            var lines = new List<string>();
            context = "";
            var roots = new[] { typeof(PrestigeProgressDisplay),
                typeof(RelationshipProgressDisplay), typeof(UnlockFanfare),
                typeof(KnighthoodScene), typeof(GossipReport) };
            foreach (var type in roots) foreach (var instance in
                     Resources.FindObjectsOfTypeAll(type).OfType<Component>()) {
                if (!instance.gameObject.scene.IsValid() ||
                    !instance.gameObject.activeInHierarchy ||
                    (type == typeof(KnighthoodScene) &&
                     !((KnighthoodScene)instance).IsOpen) ||
                    (type == typeof(GossipReport) &&
                     (((GossipReport)instance).Definition == null ||
                      ((Yarn.Unity.DialogueRunner)AccessTools.Field(
                        type, "dialogueRunner").GetValue(instance)).IsDialogueRunning)))
                    continue;
                // Newspapers and knighthood screens always get a null placeholder first, so they
                // are always counted even with no clickable button. The two progress displays use
                // only their clickCatcher.
                int before = buttons.Count;
                if (type == typeof(GossipReport) || type == typeof(KnighthoodScene))
                    buttons.Add(null);
                foreach (var field in (type == typeof(KnighthoodScene)
                         ? new[] { "closeButton", "_turnOverButton", "envelopeButton" }
                         : type == typeof(GossipReport)
                         ? new[] { "continueButton", "nextPageButton", "prevPageButton" }
                         : type == typeof(UnlockFanfare)
                         ? new[] { "addToSketchbookButton", "continueButton" }
                         : new[] { "clickCatcher" })) {
                    var value = AccessTools.Field(type, field)?.GetValue(instance);
                    // A field may hold a Button directly or a GameObject carrying one. Disabled,
                    // non-interactable or inactive buttons are left out.
                    var button = value as Button ?? (value as GameObject)?
                        .GetComponent<Button>();
                    if (button != null && button.enabled && button.interactable &&
                        button.gameObject.activeInHierarchy) buttons.Add(button);
                }
                if (before != buttons.Count) {
                    context += "/" + type.Name + instance.GetInstanceID();
                    lines.AddRange(instance.GetComponentsInChildren<TMP_Text>()
                        .Where(t => !string.IsNullOrWhiteSpace(t.text))
                        .Select(t => t.text));
                }
            }
            // Duplicate texts are dropped and the result is cut to 16000 characters.
            text = string.Join("\n", lines.Distinct().ToArray());
            if (text.Length > 16000) text = text.Substring(0, 16000);
            return buttons;
        }

        /// <summary>
        /// Returns the first newspaper that has a definition and is active in a loaded scene, or
        /// null.
        /// </summary>
        static GossipReport ActiveNewspaper() =>
            Resources.FindObjectsOfTypeAll<GossipReport>().FirstOrDefault(g =>
                g.Definition != null && g.gameObject.scene.IsValid() &&
                g.gameObject.activeInHierarchy);

        /// <summary>
        /// Records the current revision in continueFor so the click hooks start pulsing, then asks
        /// the desk's dialogue runner, and the active newspaper's runner if there is one, to hurry
        /// the current line and move to the next.
        /// </summary>
        static void AdvanceDialogue()
        {
            continueFor = version;
            var runner = (Yarn.Unity.DialogueRunner)AccessTools.Field(
                typeof(FrontDesk), "dialogueRunner").GetValue(Desk());
            runner.RequestHurryUpLine();
            runner.RequestNextLine();
            var newspaper = ActiveNewspaper();
            if (newspaper != null) {
                runner = (Yarn.Unity.DialogueRunner)AccessTools.Field(
                    typeof(GossipReport), "dialogueRunner").GetValue(newspaper);
                runner.RequestHurryUpLine();
                runner.RequestNextLine();
            }
        }

        /// <summary>
        /// Produces the label the guest sees for a modal button. Null means the placeholder,
        /// newspaper buttons are named by "next" or "prev" in their object name, and knighthood
        /// buttons are matched against the scene's fields. Any other button uses its own text or a
        /// generic fallback.
        /// </summary>
        static string ButtonLabel(Button button)
        {
            if (button == null) return "Continue reading";
            var gossip = button.GetComponentInParent<GossipReport>();
            if (gossip != null) {
                var name = button.name.ToLowerInvariant();
                return name.Contains("next") ? "Next newspaper page" :
                    name.Contains("prev") ? "Previous newspaper page" :
                    "Close newspaper";
            }
            var knighthood = button.GetComponentInParent<KnighthoodScene>();
            if (knighthood != null) {
                // closeButton is stored as a GameObject, so its Button component is compared;
                // envelopeButton is stored as a Button.
                var close = (GameObject)AccessTools.Field(typeof(KnighthoodScene), "closeButton")
                    .GetValue(knighthood);
                if (close != null && close.GetComponent<Button>() == button)
                    return "Accept final commission";
                if ((Button)AccessTools.Field(typeof(KnighthoodScene), "envelopeButton")
                        .GetValue(knighthood) == button)
                    return "Open royal invitation";
                return (bool)AccessTools.Field(typeof(KnighthoodScene), "_viewingFrontPage")
                    .GetValue(knighthood) ? "Next invitation page" :
                    "Previous invitation page";
            }
            var label = button.GetComponentInChildren<TMP_Text>();
            return label != null && !string.IsNullOrWhiteSpace(label.text) ? label.text :
                "Continue rewards / unlocks";
        }

        /// <summary>
        /// Guest-only IMGUI window for the shared conversation. ConversationRect is reset first, so
        /// it stays empty on any frame where the window is not drawn.
        /// </summary>
        internal static void DrawWindow(CampaignSession campaign)
        {
            ConversationRect = new Rect();
            var p = campaign.Current?.Presentation;
            if (campaign.IsHost || !campaign.Active || p == null || !p.Active ||
                GuestConversation.Showing)
                return;
            float width = Math.Min(900, Screen.width - 40);
            var speaker = new GUIStyle(GUI.skin.label)
                { fontSize = 20, richText = true };
            var body = new GUIStyle(GUI.skin.label)
                { fontSize = 18, wordWrap = true, richText = true };
            var button = new GUIStyle(GUI.skin.button)
                { fontSize = 16, wordWrap = true, richText = true };
            string text = DisplayText(p.Text);
            // Height is 40 for the speaker, the wrapped text height, 44 per option with room for
            // at least the Continue button, and a 20 margin. For example, 60 px of text and 2
            // options give 40 + 60 + 88 + 20 = 208.
            float height = 40 + body.CalcHeight(new GUIContent(text),
                width - 30) + 44 * Math.Max(1, p.Options.Count) + 20;
            // Centred horizontally and sitting 20 px above the bottom edge, with the top kept at
            // least 12 px down and the height capped at the screen height minus 24.
            ConversationRect = new Rect((Screen.width - width) / 2,
                Math.Max(12, Screen.height - height - 20),
                width, Math.Min(height, Screen.height - 24));
            // The previous GUI.enabled is restored after the area so the setting does not leak
            // into later IMGUI drawing.
            bool wasEnabled = GUI.enabled;
            GUI.enabled = campaign.Current.Busy != null;
            GUILayout.BeginArea(ConversationRect, GUI.skin.box);
            GUILayout.Label(DisplayText(p.Speaker), speaker);
            GUILayout.Label(text, body);
            // With no options, a single Continue button sends a continue control; otherwise each
            // option sends its index.
            if (p.Options.Count == 0) {
                if (GUILayout.Button("Continue", button, GUILayout.MinHeight(36)))
                    Control(campaign, "continue");
            } else for (int i = 0; i < p.Options.Count; i++) {
                if (GUILayout.Button(DisplayText(p.Options[i]), button,
                        GUILayout.MinHeight(36))) Control(campaign, "option", i);
            }
            GUILayout.EndArea();
            GUI.enabled = wasEnabled;
        }

        /// <summary>
        /// Turns inline sprite tags into plain text. A sprite tag followed by digits becomes an
        /// amount, for example "&lt;sprite=0&gt;1,250" becomes "1,250 coins", and all other sprite
        /// tags are removed. Null becomes an empty string.
        /// </summary>
        internal static string DisplayText(string text) {
            text = System.Text.RegularExpressions.Regex.Replace(text ?? "",
                "<sprite[^>]*>([0-9][0-9,]*)", "$1 coins");
            return System.Text.RegularExpressions.Regex.Replace(text,
                "<sprite[^>]*>", "");
        }
    }
}
