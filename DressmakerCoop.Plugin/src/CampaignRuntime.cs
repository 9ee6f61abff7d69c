/*
 * Runs a scripted two-process co-op campaign check. Each game process runs Run as a coroutine in
 * the role that RuntimeCheck.Role names, and the two sides keep in step by writing and polling
 * marker files named role-stage.done under the test root. Run takes one shared campaign from a
 * fresh or resumed checkpoint through shop purchases, customer conversations, design, sewing,
 * hand-in and leaving, and reports each expectation through the supplied check callback. The short
 * scripted mode then adds slot, takeover and Steam stages. Polling loops call TimeLimit so that a
 * fatal session or a passed deadline throws, and Wait also answers partner approvals and advances
 * guest dialogue while it polls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using DressmakerCoop.Core;
using HarmonyLib;
using Steamworks;
using TMPro;
using UnityEngine;

namespace DressmakerCoop.Plugin
{
    static class CampaignRuntime
    {
        /// <summary>
        /// Holds the quest GUIDs that StoryOutcome has already answered with Rework. HashSet.Add
        /// returns false on a repeat, so each quest is sent back at most once per process.
        /// </summary>
        static readonly HashSet<string> Reviewed = new HashSet<string>();
        /// <summary>
        /// Holds the ids of intents that ApprovePartner has already answered. Wait calls it every
        /// frame, and without this filter the same queued intent would be answered again on each
        /// poll.
        /// </summary>
        static readonly HashSet<string> Answered = new HashSet<string>();
        /// <summary>
        /// Holds the action names of partner intents that were approved rather than declined. The
        /// host later checks that it contains "submit" to prove that the guest's submission waited
        /// for approval.
        /// </summary>
        static readonly HashSet<string> ApprovedActions = new HashSet<string>();
        /// <summary>
        /// Reads the environment variable on every access instead of caching it, so it reflects the
        /// value at the time of the call. Only the exact string "1" turns full-story mode on.
        /// </summary>
        internal static bool FullStory { get { return Environment.GetEnvironmentVariable("DRESSMAKER_COOP_FULL_STORY") == "1"; } }
        /// <summary>
        /// Holds one row of the per-role story log. The list of these rows is serialized to
        /// role-story.json after each completed commission.
        /// </summary>
        [DataContract]
        sealed class StoryStep
        {
            [DataMember] public string Quest, Id, Outcome;
            [DataMember] public int Gold, Completed, Patterns;
            [DataMember] public float Prestige;
        }

        /// <summary>
        /// Returns an override for the current quest's review outcome, or null to leave the game's
        /// own result. It returns null when native crafting is on, when the runtime check is off,
        /// or outside full-story mode. With DRESSMAKER_COOP_STORY_CHOICES=last, the first call for
        /// a quest GUID returns Rework because Reviewed.Add succeeds once, and later calls return
        /// Success. Without that setting it returns Success.
        /// </summary>
        internal static QuestDefinition.QuestOutcome? StoryOutcome()
        {
            if (NativeCrafting.Enabled) return null;
            if (!RuntimeCheck.Enabled || !FullStory) return null;
            var id = PlayerProgress.Current.CurrentQuestDefinition.GUID;
            bool last = Environment.GetEnvironmentVariable("DRESSMAKER_COOP_STORY_CHOICES") == "last" && Reviewed.Add(id);
            return last ? QuestDefinition.QuestOutcome.Rework : QuestDefinition.QuestOutcome.Success;
        }

        /// <summary>
        /// Runs the main scripted campaign pass for one role. Nested stages are consumed by calling
        /// MoveNext on their enumerators and yielding each Current, so they run inline in this
        /// coroutine's frames instead of as separate coroutines. An exception from TimeLimit or
        /// from a rejected receipt ends the whole pass.
        /// </summary>
        internal static IEnumerator Run(CoopPlugin plugin, Action<bool, string> check)
        {
            // other names the partner's role and is used to build the partner's marker file names.
            // Any role other than "host" is paired with "host".
            string role = RuntimeCheck.Role, other = role == "host" ? "client" : "host";
            var root = Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_ROOT");
            var campaign = plugin.Campaign; var work = plugin.Work;
            // One 240-second budget covers every step before the customer loop, which sets its own
            // budget per customer. realtimeSinceStartup is used, so the budget is unaffected when
            // timeScale is raised later.
            float deadline = Time.realtimeSinceStartup + 240f;
            IEnumerator step;
            Debug.Log("COOP_CAMPAIGN_STAGE fresh profile and privacy");
            var personal = PlayerProgress.Current;
            bool resume = Environment.GetEnvironmentVariable("DRESSMAKER_COOP_RESUME") == "1";
            bool encoderBlocked = false;
            // Encoding the personal profile is expected to throw InvalidOperationException. Other
            // exception types are not caught here and end the run.
            try { CampaignCodec.Encode(personal); }
            catch (InvalidOperationException) { encoderBlocked = true; }
            check(encoderBlocked, "Dedicated campaign encoder refuses personal player profiles");
            // Only a fresh host creates the campaign. A client or a resumed run waits for the
            // campaign to appear from the session or the checkpoint.
            if (role == "host" && !resume) campaign.Start();
            while (campaign.Current == null) { TimeLimit(deadline, campaign); yield return null; }
            // Records the completion count and queue length before joining, so the resume branch
            // can bound replays to at most earlierQueue extra completions. For example, with 3
            // completed and 2 queued, the count afterwards must lie between 3 and 5 inclusive.
            int earlier = campaign.Current.Completed, earlierQueue = campaign.Current.Queue.Count;
            check(resume ? campaign.Current.Completed > 0 : campaign.Current.Completed == 0 && campaign.Current.ActiveQuest == null,
                      resume ? "Dedicated campaign checkpoint survives restarting both native game processes" : "Shared campaign starts fresh without personal commission history");
            // Strips the fresh-coop-v1: prefix from the checkpoint's progress text, unpacks the
            // rest, and searches it for personal-name, slot and save-path markers.
            var privacyText = PackedText.Unpack(campaign.Current.Progress.Substring("fresh-coop-v1:".Length));
            check(!privacyText.Contains("playerName") && !privacyText.Contains("CurrentSlot") && !privacyText.Contains("player.json"),
                      "Campaign payload excludes personal name, slot and save paths");
            campaign.Join();
            // Waits until the session is active and not frozen and the profile swap has finished.
            // Wait also answers approvals and taps through dialogue while it polls.
            step = Wait(campaign, deadline, () => campaign.Active && !campaign.Frozen && !work.Profile.Busy);
            while (step.MoveNext()) yield return step.Current;
            if (resume)
            {
                // Gives a resumed run its own 300-second budget to drain replayed transactions
                // before the counts are compared.
                step = Wait(campaign, Time.realtimeSinceStartup + 300f, () => campaign.Current.Busy == null && campaign.Current.Queue.Count == 0 && !campaign.Frozen);
                while (step.MoveNext()) yield return step.Current;
                check(campaign.Current.Queue.Count == 0, "Native pending story transaction recovers after a two-process restart");
                check(campaign.Current.Completed >= earlier && campaign.Current.Completed <= earlier + earlierQueue,
                          "Restart replay completes each pending commission at most once");
            }
            // Joining must install a separate progression object. The personal reference captured
            // before joining is compared by identity here, and again after leaving, when it must
            // be that same object.
            check(!ReferenceEquals(PlayerProgress.Current, personal), "Shared shop uses its own dedicated progression object");
            CheckStoryState(campaign, check);
            if (role == "client" && !resume)
            {
                // Turns the guest's tutorial buttons off, then gives the session up to 5 seconds
                // to turn the station buttons back on by itself.
                Framework.SingletonBehaviour<TutorialManager>.Instance.EnableAllButtons(false);
                float until = Time.realtimeSinceStartup + 5f;
                while (CampaignSession.StationsLocked() && Time.realtimeSinceStartup < until) yield return null;
                check(!CampaignSession.StationsLocked(), "The guest's station buttons unlock in a fresh campaign without the host's front-desk presentation");
            }
            if (role == "host" && !resume)
            {
                // Waits up to 60 seconds for no busy transaction, no processing and no front-desk
                // presentation. It then invokes the desk's private
                // SetAllNavigationButtonsEnabled(false) through reflection and expects the session
                // to reopen the doors within 5 seconds.
                step = Wait(campaign, Time.realtimeSinceStartup + 60f,
                    () => campaign.Current.Busy == null && !campaign.Processing && !CampaignActions.Desk().IsPresenting);
                while (step.MoveNext()) yield return step.Current;
                AccessTools.Method(typeof(FrontDesk), "SetAllNavigationButtonsEnabled").Invoke(CampaignActions.Desk(), new object[] { false });
                float until = Time.realtimeSinceStartup + 5f;
                while (CampaignSession.DeskLocked() && Time.realtimeSinceStartup < until) yield return null;
                check(!CampaignSession.DeskLocked(), "The host's front desk doors come back on after entering the shared shop stopped a visit part-way");
            }
            // The cursor stage runs only without native crafting.
            if (!NativeCrafting.Enabled)
            {
                step = CursorChecks(plugin, root, role, other, deadline, check);
                while (step.MoveNext()) yield return step.Current;
            }
            // Picks the cheapest entry with a positive cost that the shared gold can pay three
            // times, because two scripted purchases and one native guest purchase follow. For
            // example, with 100 gold and costs 10, 40 and 0, the entry costing 10 qualifies (30 <=
            // 100), 40 does not (120 > 100), and 0 is excluded. First throws if no entry
            // qualifies.
            var item = campaign.Current.Catalog.Where(e => e.Cost > 0 && e.Cost * 3 <= campaign.Current.Gold).OrderBy(e => e.Cost).First();
            // Records the stock before buying. An item with no stock entry counts as 0.
            int start = campaign.Current.Gold; float initialStock = campaign.Current.Stock.Where(s => s.Key == item.Key).Select(s => s.Quantity).DefaultIfEmpty(0).First();
            // Handshake: each side writes its own marker, then waits for the partner's, so neither
            // side buys before both shops are ready.
            File.WriteAllText(Path.Combine(root, role + "-shop-ready.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-shop-ready.done"))) { TimeLimit(deadline, campaign); yield return null; }
            // Each process buys once under its own random id. After that id has been seen, the
            // same Buy is repeated with the same id, which the shared ledger must ignore as a
            // retry.
            string firstPurchase = Guid.NewGuid().ToString("N");
            campaign.Buy(item.Key, 1, firstPurchase);
            while (!campaign.Current.Seen.Contains(firstPurchase)) { TimeLimit(deadline, campaign); yield return null; }
            campaign.Buy(item.Key, 1, firstPurchase);
            File.WriteAllText(Path.Combine(root, role + "-bought.done"), "ok");
            // Waits for the partner's marker and for the gold to drop by exactly two item costs:
            // one purchase per process, and nothing for the repeated ids.
            while (!File.Exists(Path.Combine(root, other + "-bought.done")) || campaign.Current.Gold != start - item.Cost * 2) { TimeLimit(deadline, campaign); yield return null; }
            // Five frames let the native shop display catch up with the shared balance before the
            // two are compared.
            for (int i = 0; i < 5; i++) yield return null;
            check(PlayerProgress.Current.gold == campaign.Current.Gold, "Both native shops display the same authoritative coin balance");
            // Stock must rise by exactly 2, one per process, so neither repeated id added stock.
            check(campaign.Current.Stock.Single(s => s.Key == item.Key).Quantity == initialStock + 2f, "Two purchases add to one shared stock ledger without duplicate retries");
            if (role == "client")
            {
                // The guest uses the native Buy button path by filling the shop's private item
                // info through reflection. The asset goes only into the field matching item.Kind,
                // the other field is cleared, the length is set to 1, and then Buy is invoked.
                var shop = (ShopItemInfo)AccessTools.Field(typeof(Shop), "itemInfo").GetValue(Framework.SingletonBehaviour<Shop>.Instance);
                AccessTools.Field(typeof(ShopItemInfo), "_fabric").SetValue(shop, item.Kind == "fabric" ? Framework.ScriptableEnum.GetValueFromGUID(item.Asset) : null);
                AccessTools.Field(typeof(ShopItemInfo), "_accessory").SetValue(shop, item.Kind == "accessory" ? Framework.ScriptableEnum.GetValueFromGUID(item.Asset) : null);
                AccessTools.Field(typeof(ShopItemInfo), "_length").SetValue(shop, 1);
                AccessTools.Method(typeof(ShopItemInfo), "Buy").Invoke(shop, null);
            }
            // Both sides wait for the third charge, which comes from the guest's native purchase.
            while (campaign.Current.Gold != start - item.Cost * 3) { TimeLimit(deadline, campaign); yield return null; }
            check(campaign.Current.Stock.Single(s => s.Key == item.Key).Quantity == initialStock + 3f, "Native guest Buy button charges shared money and adds shared stock once");
            // The reconnect and feedback stages run only in the short scripted mode.
            if (!NativeCrafting.Enabled && !FullStory)
            {
                step = ReconnectChecks(plugin, item, root, role, other, deadline, check);
                while (step.MoveNext()) yield return step.Current;
                step = FeedbackChecks(plugin, root, role, other, deadline, check);
                while (step.MoveNext()) yield return step.Current;
            }
            // Collects one StoryStep per completed commission. The whole list is rewritten after
            // each completion, so the file always holds the run so far.
            var storyRecords = new List<StoryStep>();
            if (FullStory)
            {
                // Writes the quest names of the active campaign, in their listed order, to
                // role-story-plan.json.
                var questPath = Path.Combine(root, role + "-story-plan.json");
                File.WriteAllBytes(questPath, Json.Encode(Framework.SingletonBehaviour<GameManager>.Instance.ActiveCampaign.quests
                    .Select(q => q.name).ToArray()));
            }
            // Speeds game time twelvefold for the full story without native crafting. Deadlines
            // use real time, so they are unaffected, and timeScale is set back to 1 after the
            // finale.
            if (FullStory && !NativeCrafting.Enabled) Time.timeScale = 12f;
            // Sets the iteration count: NativeCrafting.CommissionCount with native crafting, 200
            // in full-story mode, otherwise one. Full-story runs also break out early once the
            // final quest is completed.
            for (int customer = 0; customer < (NativeCrafting.Enabled ? NativeCrafting.CommissionCount : FullStory ? 200 : 1); customer++)
            {
                // Gives each customer a fresh deadline: 3600 seconds with native crafting,
                // otherwise 300.
                deadline = Time.realtimeSinceStartup + (NativeCrafting.Enabled ? 3600 : 300);
                if (PlayerProgress.Current.HasCompletedQuest(QuestDefinition.FinalQuest)) break;
                Debug.Log("COOP_CAMPAIGN_STAGE customer dialogue " + customer + " completed=" + campaign.Current.Completed);
                string bell = null;
                // Only the host rings the bell, and only when no quest is active or proposed. bell
                // keeps the action id for the replay check, and stays null otherwise.
                if (role == "host" && campaign.Current.ActiveQuest == null && campaign.Current.ProposedQuest == null) bell = campaign.Action("bell", null);

                // Losing the host's network only after the bell reaches the
                // session proves that a native page-turn/next-customer event is
                // retried once the new campaign authority is reconnected.
                bool disconnectedCustomer = false;
                if (role == "host" && customer == 0 && bell != null && !FullStory && !NativeCrafting.Enabled)
                {
                    // Waits until the session is processing exactly this bell, then drops the
                    // host's connection. It proceeds once the generation has advanced and the work
                    // channel is connected again.
                    while (!(campaign.Processing && campaign.Current.Busy == bell)) { TimeLimit(deadline, campaign); yield return null; }
                    int generation = plugin.Generation;
                    plugin.DropConnectionForTest();
                    while (plugin.Generation == generation || !work.Connected) { TimeLimit(deadline, campaign); yield return null; }
                    disconnectedCustomer = true;
                }

                // Both profiles see the same native customer bell and a
                // conversation.
                if (role == "client" && customer == 0 && !FullStory && !NativeCrafting.Enabled)
                {
                    // Waits until a conversation is presenting or an offer already exists,
                    // whichever comes first.
                    while (!campaign.Current.Presentation.Active && campaign.Current.ProposedQuest == null && campaign.Current.ActiveQuest == null)
                    { TimeLimit(deadline, campaign); yield return null; }
                    if (campaign.Current.Presentation.Active)
                    {
                        // During the host's conversation the guest's input should stay live while
                        // both the campaign and the work are frozen.
                        bool selfPaused = !work.InputFrozen && campaign.Frozen && work.Frozen;
                        check(selfPaused, "During the host's customer conversation the guest can still look around while shared edits stay paused");
                    }
                    float advance = Time.realtimeSinceStartup + 30f;
                    // Reads the desk's private presenter and its text component once. showing then
                    // compares them with the shared presentation on each call: same line text,
                    // same character GUID compared in lower case, not modal, and the guest's
                    // conversation view visible.
                    var presenter = (DialoguePresenter)AccessTools.Field(typeof(FrontDesk), "dialoguePresenter").GetValue(CampaignActions.Desk());
                    var line = (TMP_Text)AccessTools.Field(typeof(DialoguePresenter), "dialogueText").GetValue(presenter);
                    Func<bool> showing = () => { var m = campaign.Current.Presentation; var c = AccessTools.Field(typeof(DialoguePresenter), "currentCharacter").GetValue(presenter) as CharacterDefinition; return m.Active && !m.Modal && m.Character != null && GuestConversation.Showing && line.text == m.Text && c != null && c.GUID.ToLowerInvariant() == m.Character && GuestConversation.Visible(presenter); };
                    while (!showing() && (Time.realtimeSinceStartup < advance && (campaign.Current.Presentation.Active || campaign.Current.Busy != null))) yield return null;
                    // The line is judged only if a character actually reached the shared
                    // presentation. Otherwise the stage is logged as not exercised instead of
                    // being failed.
                    if (campaign.Current.Presentation.Character != null || showing())
                    {
                        check(showing(), "The guest's own dialogue box plays the host's customer conversation with the same character and line (scene=" + Framework.SingletonBehaviour<GameManager>.Instance.CurrentScene + " showing=" + GuestConversation.Showing + ")");
                        check(CampaignSession.DeskLocked(), "While the customer talks, the guest's front desk doors to the other rooms are shut, as in the game");
                    }
                    else Debug.Log("COOP_CAMPAIGN_STAGE no customer line reached the guest; native conversation not exercised");
                }
                // An offer counts as published once a proposed or active quest exists and nothing
                // is busy.
                step = Wait(campaign, deadline, () => (campaign.Current.ProposedQuest != null || campaign.Current.ActiveQuest != null) && campaign.Current.Busy == null);
                while (step.MoveNext()) yield return step.Current;
                check(campaign.Current.ProposedQuest != null || campaign.Current.ActiveQuest != null, "Native customer conversation publishes one shared commission offer");
                if (disconnectedCustomer)
                {
                    // The bell id must appear exactly once in Seen and have an error-free receipt,
                    // which shows that the interrupted action was replayed exactly once.
                    check(campaign.Current.Seen.Count(id => id == bell) == 1 &&
                          campaign.Current.Receipts.Any(r => r.Id == bell && r.Error == null),
                          "A customer conversation cut off by the host's dropped connection replays once after it reconnects");
                }

                // The live design stage needs the offer still proposed, so it runs before the
                // guest accepts.
                if (customer == 0 && !FullStory && !NativeCrafting.Enabled && campaign.Current.ProposedQuest != null)
                {
                    step = LiveDesignChecks(plugin, root, role, other, deadline, check);
                    while (step.MoveNext()) yield return step.Current;
                }
                if (role == "client" && campaign.Current.ProposedQuest != null)
                    campaign.Action("accept", campaign.Current.ProposedQuest, 0, new DesignSpec { Bust = 100, Waist = 67, Hips = 99 });
                step = Wait(campaign, deadline, () => campaign.Current.ActiveQuest != null && campaign.Current.ProposedQuest == null && campaign.Current.Busy == null);
                while (step.MoveNext()) yield return step.Current;
                // Also waits out the profile swap, so PlayerProgress reflects the new quest before
                // it is compared.
                while (campaign.Frozen || work.Profile.Busy) { TimeLimit(deadline, campaign); yield return null; }
                check(PlayerProgress.Current.currentQuestState != null &&
                          PlayerProgress.Current.CurrentQuestDefinition.GUID.ToLowerInvariant() == campaign.Current.ActiveQuest,
                          "Guest acceptance creates the same native commission in both profiles");
                // On the first scripted customer, the guest's desk doors must reopen within 5
                // seconds of acceptance.
                if (role == "client" && customer == 0 && !FullStory && !NativeCrafting.Enabled)
                {
                    float until = Time.realtimeSinceStartup + 5f;
                    while (CampaignSession.DeskLocked() && Time.realtimeSinceStartup < until) yield return null;
                    check(!CampaignSession.DeskLocked(), "Once the customer leaves, the guest's front desk doors open again");
                }

                // The sizing stage runs once, on the first scripted customer, after acceptance.
                if (customer == 0 && !FullStory && !NativeCrafting.Enabled)
                {
                    step = SizingChecks(plugin, root, role, other, deadline, check);
                    while (step.MoveNext()) yield return step.Current;
                }

                Debug.Log("COOP_CAMPAIGN_STAGE native design and shared completion");
                // The id is derived from root, kind and customer index, so both processes compute
                // the same id for the same step without exchanging it, and a restarted process
                // computes it again.
                string drafted = CommandId(root, "draft", customer);
                if (role == "client")
                {
                    var unlocked = PlayerProgress.Current.unlockedPatterns;
                    // Builds the design from the first unlocked bodice and skirt (First throws if
                    // there are none), an optional collar and sleeves, and proportions of 0.5.
                    // With native crafting, it is replaced by NativeCrafting's design for the
                    // quest.
                    var design = new DesignSpec { Bodice = unlocked.OfType<BodiceDefinition>().First().GUID.ToLowerInvariant(), Skirt = unlocked.OfType<SkirtDefinition>().First().GUID.ToLowerInvariant(), Collar = unlocked.OfType<CollarDefinition>().Select(a => a.GUID.ToLowerInvariant()).FirstOrDefault(), Sleeves = unlocked.OfType<SleeveDefinition>().Select(a => a.GUID.ToLowerInvariant()).FirstOrDefault(), Bust = .5f, Waist = .5f, Hips = .5f };
                    if (NativeCrafting.Enabled) design = NativeCrafting.Design(PlayerProgress.Current.CurrentQuestDefinition);
                    campaign.Action("design", campaign.Current.ActiveQuest, 0, design, drafted);
                }
                // Waits until the draft id is seen, the shared work exists, nothing is busy or
                // frozen, and the game holds an active dress.
                step = Wait(campaign, deadline, () => campaign.Current.Seen.Contains(drafted) && work.Current != null && campaign.Current.Busy == null && !campaign.Frozen && Framework.SingletonBehaviour<GameManager>.Instance.activeDress != null);
                while (step.MoveNext()) yield return step.Current;
                var draft = campaign.Current.Receipts.First(r => r.Id == drafted);
                // A draft receipt that carries an error aborts the run instead of being recorded
                // as a failed check.
                if (draft.Error != null) throw new InvalidOperationException("Native draft failed: " + draft.Error);
                // The shared topology must have as many entries as the native dress has panel
                // joins.
                check(Framework.SingletonBehaviour<GameManager>.Instance.activeDress.state.bodiceDefinition != null && work.Current.Topology.Count == Framework.SingletonBehaviour<GameManager>.Instance.activeDress.panelJoins.Count,
                    "Guest design builds one shared native dress and stable sewing topology");

                // The cutting-table cursor stage runs on the first customer whenever native
                // crafting is off, including full-story runs.
                if (customer == 0 && !NativeCrafting.Enabled)
                {
                    step = CuttingCursorChecks(plugin, root, role, other, deadline, check);
                    while (step.MoveNext()) yield return step.Current;
                }

                if (NativeCrafting.Enabled)
                {
                    step = NativeCrafting.Craft(plugin, check, customer);
                    while (step.MoveNext()) yield return step.Current;
                }
                else {
                    // Without native crafting, the host claims every panel/ and seam/ resource
                    // under one work label. Inside that claim it cuts every panel from the first
                    // stocked fabric at perfect grain, stitches every join at 100, asks the game
                    // to check completion, and then releases the label.
                    if (role == "host") work.Begin("campaign-test-completion", work.Current.Parts.Where(p => p.Resource.StartsWith("panel/") || p.Resource.StartsWith("seam/")).Select(p => p.Resource).ToArray(), null, () =>
                    {
                        var dress = Framework.SingletonBehaviour<GameManager>.Instance.activeDress;
                        // Fabric stock keys are "fabric/" followed by the asset GUID, and
                        // Substring(7) removes exactly that seven-character prefix.
                        var cloth = campaign.Current.Stock.First(s => s.Key.StartsWith("fabric/") && s.Quantity > 0f);
                        var fabric = Framework.ScriptableEnum.GetValueFromGUID(cloth.Key.Substring(7)) as Fabric;
                        foreach (var p in dress.PanelPieces)
                        {
                            p.state.fabric = fabric;
                            p.state.cutRotation = Quaternion.identity; p.state.grainQuality = 100f; p.state.cutoutActive = false; p.CutOutWithMaterial(); p.ShowRepresentationMannequin(false);
                        }
                        foreach (var join in dress.panelJoins) join.GetStitched(100f);
                        Framework.SingletonBehaviour<GameManager>.Instance.CheckDressCompletion(); work.End("campaign-test-completion");
                    });
                }
                // Both sides wait until the shared dress payload decodes as fully sewn and no work
                // is pending.
                step = Wait(campaign, deadline, () => work.Current != null && DressWire.Decode(work.Current.Payload).SewingComplete && work.Idle);
                while (step.MoveNext()) yield return step.Current;
                if (NativeCrafting.Enabled) NativeCrafting.RecordRequirements(Framework.SingletonBehaviour<GameManager>.Instance.activeDress, PlayerProgress.Current.CurrentQuestDefinition, check);

                if (NativeCrafting.Enabled)
                {
                    // The finish step runs only with native crafting. It uses a deterministic id
                    // like the draft and hand-in, and a receipt error aborts the run.
                    string finish = CommandId(root, "finish", customer);
                    if (role == "client") campaign.Action("finish", campaign.Current.ActiveQuest, 0, null, finish);
                    step = Wait(campaign, deadline, () => campaign.Current.Seen.Contains(finish) && campaign.Current.Busy == null && !campaign.Frozen && !work.Profile.Busy);
                    while (step.MoveNext()) yield return step.Current;
                    var receipt = campaign.Current.Receipts.First(r => r.Id == finish);
                    if (receipt.Error != null) throw new InvalidOperationException("Native finish failed: " + receipt.Error);
                    check(Framework.SingletonBehaviour<GameManager>.Instance.activeDress.state.finished && Framework.SingletonBehaviour<GameManager>.Instance.CurrentScene == GameManager.Scene.Photo,
                          "Native Finish Dress enters the shared photo stage with the completed outfit");
                    // Three frames give the photo scene time to set its display dress before the
                    // private field is read.
                    for (int frame = 0; frame < 3; frame += 1) yield return null;
                    var photoDress = (Dress)AccessTools.Field(typeof(PhotoScene), "_displayDress").GetValue(CampaignActions.Photo());
                    // Compares the photo dress and the active dress by their captured state
                    // strings, not by reference.
                    check(photoDress != null && DressCodec.Capture(photoDress.state) == DressCodec.Capture(Framework.SingletonBehaviour<GameManager>.Instance.activeDress.state), "Both native photo displays contain the actual completed shared outfit");
                    check(Resources.FindObjectsOfTypeAll<InventoryButtonIcon>().Where(i => i.gameObject.scene.IsValid() && i.gameObject.activeInHierarchy).All(i => (Transform)AccessTools.Field(typeof(InventoryButtonIcon), "parent").GetValue(i) != null),
                          "Photo transition leaves no active inventory icons attached to destroyed buttons");
                }

                // Snapshots gold, completions and the quest id so the outcome of the hand-in can
                // be classified afterwards.
                int goldBefore = campaign.Current.Gold, completedBefore = campaign.Current.Completed;
                string submission = CommandId(root, "submit", customer);
                string questBefore = campaign.Current.ActiveQuest;
                if (role == "client") campaign.Action("submit", questBefore, 0, null, submission);
                // The wait enumerator is driven by hand here so the client can sample the
                // customer's reaction on every frame in between.
                step = Wait(campaign, deadline, () => campaign.Current.Seen.Contains(submission) && campaign.Current.Busy == null);
                bool talkedBack = false, repliedBack = false;
                string talkMissing = "";
                var backDesk = (DialoguePresenter)AccessTools.Field(typeof(FrontDesk), "dialoguePresenter").GetValue(CampaignActions.Desk());
                var backLine = (TMP_Text)AccessTools.Field(typeof(DialoguePresenter), "dialogueText").GetValue(backDesk);
                while (step.MoveNext())
                {
                    var back = campaign.Current.Presentation;
                    // On the first customer, any non-modal character line during the hand-in
                    // counts as talking back. It counts as replied once the guest's own dialogue
                    // box shows the same text while visible, and talkMissing keeps the last state
                    // that did not match for the message.
                    if (role == "client" && customer == 0 && back.Active && !back.Modal && back.Character != null)
                    {
                        talkedBack = true;
                        if (GuestConversation.Showing && backLine.text == back.Text &&
                            GuestConversation.Visible(backDesk))
                            repliedBack = true;
                        else talkMissing = "scene=" + Framework.SingletonBehaviour<GameManager>.Instance.CurrentScene +
                            " showing=" + GuestConversation.Showing + " idle=" + work.Idle +
                            " frozen=" + work.InputFrozen + " busy=" + work.Profile.Busy;
                    }
                    yield return step.Current;
                }
                if (role == "client" && customer == 0)
                {
                    if (talkedBack) check(repliedBack, "The guest's own dialogue box shows the customer's reaction after the hand-in (" + talkMissing + ")");
                    else Debug.Log("COOP_CAMPAIGN_STAGE no customer line after the hand-in reached the guest");
                }
                // Lets the profile swap and any freeze settle before the receipt is read.
                while (campaign.Frozen || work.Profile.Busy) { TimeLimit(deadline, campaign); yield return null; }
                var submit = campaign.Current.Receipts.FirstOrDefault(r => r.Id == submission);
                // A missing or failed submission receipt aborts the run. Only an accepted hand-in
                // continues to the outcome checks.
                if (submit == null || submit.Error != null) throw new InvalidOperationException("Native story submission was rejected: " + (submit == null ? "missing receipt" : submit.Error));
                // This holds only if the host's own Wait loops approved a submit intent from the
                // guest, which is recorded in ApprovedActions.
                if (customer == 0 && role == "host") check(ApprovedActions.Contains("submit"), "The guest's submission waited for the host's approval before it ran");
                if (campaign.Current.Completed == completedBefore)
                {
                    // A ceremonial final judge may ask for more work. The
                    // commission has not completed and must not pay a duplicate
                    // bonus; one rework is deterministic without interrupting
                    // every normal story with an unscripted decision.
                    check(campaign.Current.ActiveQuest == questBefore && campaign.Current.Gold == goldBefore, "Customer rework retains the shared commission and pays no duplicate reward");
                    // continue sends the same active quest through the next loop pass. That pass
                    // uses up one of the iterations, and it rings no bell while a quest is still
                    // active.
                    Debug.Log("COOP_STORY_REWORK " + campaign.Current.ActiveName);
                    if (!FullStory) throw new InvalidOperationException("Native commission unexpectedly requested rework: " + campaign.Current.ActiveName);
                    continue;
                }
                // Exactly one more completion is allowed, and the local completed-quest list must
                // match the shared count.
                check(campaign.Current.Completed == completedBefore + 1 && PlayerProgress.Current.completedQuests.Count == campaign.Current.Completed, "Native submission completes one commission and synchronizes progression");
                check(campaign.Current.Gold > goldBefore, "Native commission reward reaches the shared coin balance");
                // Loads the checkpoint back through the store, so the durable copy is compared,
                // not only the in-memory state.
                var snapshot = campaign.Store().Load();
                check(snapshot.Campaign.Gold == campaign.Current.Gold && snapshot.Campaign.Completed == campaign.Current.Completed, "Campaign checkpoint durably contains the shared reward and completed commission");
                // Validate the actual persisted representation, including
                // unlocked patterns, without loading the partner's player
                // profile or mutating player.json.
                var restored = CampaignCodec.Decode(snapshot.Campaign.Progress);
                // Applies the checkpoint's finances with an empty dictionary before gold is
                // compared with the live balance.
                CampaignCodec.ApplyFinance(restored, snapshot.Campaign, new Dictionary<string, float>(), work);
                check(restored.completedQuests.Count == campaign.Current.Completed && restored.gold == campaign.Current.Gold && restored.unlockedPatterns.Count == PlayerProgress.Current.unlockedPatterns.Count,
                    "Native checkpoint decoding restores shared progression, unlocks and money");
                CheckStoryState(campaign, check);
                // The newest completed quest provides the outcome for the native check and the log
                // row.
                var finished = PlayerProgress.Current.completedQuests.Last();
                if (NativeCrafting.Enabled)
                    check(finished.outcome == QuestDefinition.QuestOutcome.Success, "Native review accepts the input-crafted outfit without an outcome override");
                storyRecords.Add(new StoryStep { Quest = finished.questDefinition.name, Id = finished.questDefinition.GUID, Outcome = finished.outcome.ToString(), Gold = campaign.Current.Gold, Completed = campaign.Current.Completed, Prestige = PlayerProgress.Current.prestige, Patterns = PlayerProgress.Current.unlockedPatterns.Count });
                // Rewrites the full story list each time, so a run that stops midway still leaves
                // every completed commission on disk.
                File.WriteAllBytes(Path.Combine(root, role + "-story.json"), Json.Encode(storyRecords));
                Debug.Log("COOP_STORY_COMPLETED " + finished.questDefinition.name + " outcome=" + finished.outcome + " gold=" + campaign.Current.Gold + " total=" + campaign.Current.Completed);
            }
            if (FullStory && !NativeCrafting.Enabled)
            {
                // After the loop, every quest in the native campaign and the final quest must be
                // completed.
                check(Framework.SingletonBehaviour<GameManager>.Instance.ActiveCampaign.quests.All(q => PlayerProgress.Current.HasCompletedQuest(q)), "Every commission in the native campaign has been completed in co-op");
                check(PlayerProgress.Current.HasCompletedQuest(QuestDefinition.FinalQuest), "Native final commission and ending completed with shared progression");
                // Waits for the shared ending presentation to start on this player before checking
                // it and restoring normal time.
                while (!campaign.SharedEndingStarted) { TimeLimit(deadline, campaign); yield return null; }
                check(campaign.SharedEndingStarted, "Native ending presentation starts on this player after the shared finale commit");
                Time.timeScale = 1f;
            }
            // Final handshake: neither side leaves until both have finished the campaign.
            File.WriteAllText(Path.Combine(root, role + "-campaign-final.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-campaign-final.done"))) { TimeLimit(deadline, campaign); yield return null; }
            // Leaving the session must restore the personal profile; the loop waits until the
            // shared profile is no longer active.
            work.Leave();
            while (work.Profile.Active) { TimeLimit(deadline, campaign); yield return null; }
            check(ReferenceEquals(PlayerProgress.Current, personal), "Leaving the shared campaign restores the original personal profile");
            // In full-story mode the ending object must be inactive after leaving.
            if (FullStory) check(!CampaignSession.Ending.gameObject.activeSelf, "Leaving the completed campaign closes the shared ending presentation");
            if (!FullStory && !NativeCrafting.Enabled)
            {
                // Each later stage gets its own real-time budget, because the per-customer
                // deadline may already be mostly used up.
                step = SlotChecks(plugin, root, role, other, Time.realtimeSinceStartup + 120f, check);
                while (step.MoveNext()) yield return step.Current;
                step = TakeoverChecks(plugin, root, role, other, Time.realtimeSinceStartup + 180f, check);
                while (step.MoveNext()) yield return step.Current;
                step = SteamTransportChecks(plugin, root, role, other, Time.realtimeSinceStartup + 90f, check);
                while (step.MoveNext()) yield return step.Current;
            }
        }

        /// <summary>
        /// Checks the Steam path. The host runs a loopback echo server behind a Steam bridge port,
        /// and the client pushes 300 KB of seeded random bytes through the bridge and expects them
        /// back byte for byte. The host then opens a lobby and verifies its owner and metadata. The
        /// stage is skipped with a log line when Steam is not initialised.
        /// </summary>
        static IEnumerator SteamTransportChecks(CoopPlugin plugin, string root, string role, string other, float deadline, Action<bool,string> check)
        {
            var campaign = plugin.Campaign;
            if (!SteamLink.Ready) { Debug.Log("COOP_CAMPAIGN_STAGE Steam is not initialised; the Steam transport was not exercised"); yield break; }
            Debug.Log("COOP_CAMPAIGN_STAGE Steam transport");
            // The bridge port is DRESSMAKER_COOP_TEST_PORT plus 3. int.Parse throws if the
            // variable is missing or not a number.
            ushort bridgePort = (ushort)(int.Parse(Environment.GetEnvironmentVariable("DRESSMAKER_COOP_TEST_PORT")) + 3);
            if (role == "host")
            {
                // Port 0 lets the operating system pick a free loopback port. The bridge is given
                // a function that reads that port back.
                var echo = new TcpListener(IPAddress.Loopback, 0);
                echo.Start();
                // The echo thread accepts one connection and writes back every chunk it reads
                // until the stream ends. Errors are swallowed so the background thread ends
                // quietly when the listener is stopped.
                var echoThread = new Thread(() => { try { using (var c = echo.AcceptTcpClient()) { var s = c.GetStream(); byte[] b = new byte[16384]; int n; while ((n = s.Read(b, 0, b.Length)) > 0) s.Write(b, 0, n); } } catch (Exception) { } })
                    { IsBackground = true };
                echoThread.Start();
                plugin.Steam.ListenForTest(bridgePort, () => ((IPEndPoint)echo.LocalEndpoint).Port);
                File.WriteAllText(Path.Combine(root, "host-steam-listening.done"), "ok");
                while (!File.Exists(Path.Combine(root, "client-steam.done"))) { TimeLimit(deadline, campaign); yield return null; }
                // The listener is stopped only after the client reports that its transfer is done.
                echo.Stop();
                plugin.Steam.Host("runtime-check-lobby-key", plugin.Fingerprint, () => 0);
                while (!plugin.Steam.InLobby && plugin.Steam.Error == null) { TimeLimit(deadline, campaign); yield return null; }
                var lobby = plugin.Steam.Lobby;
                // Checks the lobby's build data against the plugin fingerprint, its key data
                // against the key passed to Host, and its owner against the local Steam user.
                check(plugin.Steam.Error == null && SteamMatchmaking.GetLobbyData(lobby, "build") == plugin.Fingerprint && SteamMatchmaking.GetLobbyData(lobby, "key") == "runtime-check-lobby-key" && SteamMatchmaking.GetLobbyOwner(lobby) == SteamUser.GetSteamID(),
                    "Hosting opens a friends-only Steam lobby carrying the build and session key" + (plugin.Steam.Error == null ? "" : " (" + plugin.Steam.Error + ")"));
                plugin.Steam.Leave();
            }
            else
            {
                while (!File.Exists(Path.Combine(root, "host-steam-listening.done"))) { TimeLimit(deadline, campaign); yield return null; }
                // ConnectForTest returns a local port that forwards through the bridge to the
                // host.
                int local = plugin.Steam.ConnectForTest(bridgePort);
                // The fixed seed 7 makes the payload the same on every run. A 300 KB payload spans
                // many buffer reads.
                byte[] sent = new byte[300 * 1024]; new System.Random(7).NextBytes(sent);
                byte[] received = new byte[sent.Length];
                bool done = false; string failure = null;
                // A separate writer thread sends while this thread reads, so a large echo cannot
                // stall with both sides' buffers full. The reader stops at end of stream and
                // reports a short count, and done is set even on failure so the coroutine stops
                // polling.
                var thread = new Thread(() => { try { using (var c = new TcpClient("127.0.0.1", local)) { var s = c.GetStream(); var writer = new Thread(() => { try { s.Write(sent, 0, sent.Length); } catch (Exception) { } }) { IsBackground = true }; writer.Start(); int total = 0; while (total < received.Length) { int n = s.Read(received, total, received.Length - total); if (n == 0) break; total += n; } if (total < received.Length) failure = "echo ended after " + total + " bytes"; } } catch (Exception e) { failure = e.Message; } done = true; }) { IsBackground = true };
                thread.Start();
                while (!done) { TimeLimit(deadline, campaign); yield return null; }
                check(failure == null && received.SequenceEqual(sent), "300 KB crosses the Steam networking bridge and returns intact" + (failure == null ? "" : " (" + failure + ")"));
                File.WriteAllText(Path.Combine(root, "client-steam.done"), "ok");
            }
        }


        /// <summary>
        /// Simulates losing the host. The guest first proves that it holds a current replica, then
        /// the host stops and hides its checkpoint, and the guest takes over hosting from its
        /// replica. The former host restarts in Host mode, finds the partner hosting, and joins as
        /// the guest. It then reconciles its own older checkpoint, with the revision bumped,
        /// against the live campaign and expects the other copy to be archived as a conflict.
        /// </summary>
        static IEnumerator TakeoverChecks(CoopPlugin plugin, string root, string role, string other, float deadline, Action<bool,string> check)
        {
            var campaign = plugin.Campaign;
            string original = campaign.Current.Id;
            int completed = campaign.Current.Completed;

            // The guest's normal data connection keeps a private up-to-date
            // copy. This is what allows the host loss below to become a clean
            // re-host from the connected peer's copy rather than losing state.
            if (role == "client")
            {
                // at limits the replica load to at most once per second. Starting at 0 makes the
                // first check run immediately.
                float at = 0f;
                string copy = campaign.ReplicaPath(original);
                Func<bool> replicaCurrent = () =>
                {
                    // Any exception while loading counts as the replica not being current yet.
                    try { var s = new CampaignStore(copy).Load(); return s != null && s.Campaign != null && s.Campaign.Completed == completed; }
                    catch (Exception) { return false; }
                };
                while (Time.realtimeSinceStartup < at || !File.Exists(copy) || !replicaCurrent())
                {
                    if (Time.realtimeSinceStartup >= at) at = Time.realtimeSinceStartup + 1f;
                    TimeLimit(deadline, campaign);
                    yield return null;
                }
                check(true, "The guest keeps its own up-to-date copy of the shared campaign");
            }
            File.WriteAllText(Path.Combine(root, role + "-takeover-ready.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-takeover-ready.done"))) { TimeLimit(deadline, campaign); yield return null; }

            if (role == "host")
            {
                // Disabling test mode and restarting stops the host's session. Moving the
                // checkpoint to .lost means the guest's replica is the only copy in use during the
                // takeover.
                plugin.TestMode = "Disabled";
                plugin.RestartSession();
                var own = campaign.Store();
                File.Move(own.FilePath, own.FilePath + ".lost");

                File.WriteAllText(Path.Combine(root, "host-stopped.done"), "ok");
                while (!File.Exists(Path.Combine(root, "client-hosting.done"))) { TimeLimit(deadline, campaign); yield return null; }

                // Restores the file as .old and restarts in Host mode. Because the partner now
                // hosts the same campaign id, this side is expected to connect as a guest.
                File.Move(own.FilePath + ".lost", own.FilePath + ".old");
                plugin.TestMode = "Host";
                plugin.RestartSession();
                while (!plugin.Work.Connected || campaign.Current == null || campaign.Current.Id != original) { TimeLimit(deadline, campaign); yield return null; }
                check(!campaign.IsHost && campaign.Current.Completed == completed && campaign.HostConnected,
                    "Restarted in Host mode, the former host finds its partner hosting the campaign and joins it as the guest");
                File.WriteAllText(Path.Combine(root, "host-rejoined.done"), "ok");

                // Now that the host is a joined guest, take the old file with
                // a later revision and reconcile it with the partner's copy:
                // the later play is continued, the other is kept as a
                // conflicting archive.
                var ownSnapshot = new CampaignStore(own.FilePath + ".old").Load();
                // Adding 5 to the revision makes this copy the more recently played one when the
                // two are reconciled.
                ownSnapshot.Campaign.Revision += 5;
                while (!File.Exists(campaign.ReplicaPath(original))) { TimeLimit(deadline, campaign); yield return null; }
                var separate = new CampaignStore(Path.Combine(root, "host-separate.save"));
                separate.Save(ownSnapshot);
                string message;
                // Reconcile must continue with ownSnapshot itself, give the exact fixed message,
                // and leave a conflict file with a higher host epoch under the campaigns folder
                // next to the checkpoint.
                var continued = campaign.Reconcile(separate, ownSnapshot, out message);
                string dir = Path.Combine(Path.GetDirectoryName(own.FilePath), "campaigns");
                var conflicts = Directory.Exists(dir) ? Directory.GetFiles(dir, "*-conflict.save")
                    .Select(f => new CampaignStore(f).Load()).Where(s => s.Campaign.Id == original).ToList()
                    : new List<Snapshot>();
                check(message == "This campaign was played separately on both PCs after a host change. Continuing the version played most recently; the other version is kept under Saved campaigns as a conflicting copy." &&
                      ReferenceEquals(continued, ownSnapshot) && conflicts.Any(s => s.Campaign.HostEpoch > ownSnapshot.Campaign.HostEpoch),
                      "Two copies that both moved on after a takeover are both kept: the latest played continues, the other is saved as a conflicting copy");
                yield break;
            }

            // The partner's copy is already connected. Taking over here is the
            // same join/host negotiation used when selecting a campaign slot.
            while (!File.Exists(Path.Combine(root, "host-stopped.done")) || !campaign.CanTakeOver) { TimeLimit(deadline, campaign); yield return null; }
            plugin.TakeOver();
            while (!plugin.Work.Connected || campaign.Current == null || !campaign.IsHost || campaign.Current.Id != original) { TimeLimit(deadline, campaign); yield return null; }
            check(campaign.Current.Completed == completed && File.Exists(campaign.Store().FilePath), "The guest takes over hosting from its copy after the host is gone");
            File.WriteAllText(Path.Combine(root, "client-hosting.done"), "ok");
            // The new host waits for the former host's rejoin marker and two connected players.
            while (!File.Exists(Path.Combine(root, "host-rejoined.done")) || campaign.PlayerCount != 2) { TimeLimit(deadline, campaign); yield return null; }
            check(campaign.PlayerCount == 2, "The new host sees the former host join as its guest");
        }

        /// <summary>
        /// Checks archiving and reloading. After a handshake the host archives the campaign once
        /// the server allows it, both sides wait until no campaign is current, and the host reloads
        /// the archive. Both sides then wait for the same campaign id to return with its progress.
        /// </summary>
        static IEnumerator SlotChecks(CoopPlugin plugin, string root, string role, string other, float deadline, Action<bool, string> check)
        {
            var campaign = plugin.Campaign;
            string original = campaign.Current.Id;
            File.WriteAllText(Path.Combine(root, role + "-slots-ready.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-slots-ready.done"))) { TimeLimit(deadline, campaign); yield return null; }
            if (role == "host")
            {
                while (!plugin.Server.CanReplace()) { TimeLimit(deadline, campaign); yield return null; }
                // StartOver returning null is treated as success.
                check(campaign.Slots.StartOver() == null, "The host archives the campaign once both players have left the shared shop");
            }
            while (campaign.Current != null) { TimeLimit(deadline, campaign); yield return null; }
            check(!campaign.Available, "Archiving leaves both players without an active campaign");
            if (role == "host")
            {
                campaign.Slots.Refresh();
                // Finds the archive whose file name contains the first 8 characters of the
                // campaign id. Load returning null is treated as success.
                var archived = campaign.Slots.Files.FirstOrDefault(f => f.Contains(original.Substring(0, 8)));
                check(archived != null && campaign.Slots.Load(archived) == null, "The host loads the archived campaign back");
            }
            while (campaign.Current == null || campaign.Current.Id != original) { TimeLimit(deadline, campaign); yield return null; }
            check(campaign.Current.Completed > 0, "Both players receive the loaded campaign with its progress");
            File.WriteAllText(Path.Combine(root, role + "-slots.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-slots.done"))) { TimeLimit(deadline, campaign); yield return null; }
        }

        /// <summary>
        /// Responds once to each intent that is awaiting approval and came from another player. An
        /// intent is refused when decline returns true; with a null decline every such intent is
        /// approved. Approved action names go into ApprovedActions.
        /// </summary>
        static void ApprovePartner(CampaignSession campaign, Func<CampaignIntent, bool> decline)
        {
            if (campaign.Current == null) return;
            foreach (var intent in campaign.Current.Queue.Where(i => i.Awaiting && i.Player != CoopPlugin.Instance.Work.PlayerId && Answered.Add(i.Id)).ToArray())
            {
                bool refused = decline != null && decline(intent);
                if (!refused) ApprovedActions.Add(intent.Action);
                campaign.Respond(intent.Id, !refused);
            }
        }
        /// <summary>
        /// Polls condition each frame until it holds, calling TimeLimit and ApprovePartner on every
        /// pass. On the client it also answers the shared presentation, but only when no controls
        /// are pending and the throttle interval has passed: 0.03 seconds in fast modes, otherwise
        /// 0.25.
        /// </summary>
        static IEnumerator Wait(CampaignSession campaign, float deadline, Func<bool> condition)
        {
            // While a customer is talking, the guest taps the native
            // "Continue" or picks an option, as a player would.
            float advance = 0f;
            while (!condition())
            {
                TimeLimit(deadline, campaign);
                ApprovePartner(campaign, null);
                if (RuntimeCheck.Role == "client" && Time.realtimeSinceStartup > advance && campaign.Current.Presentation.Active && campaign.Current.Controls.Count == 0)
                {
                    advance = Time.realtimeSinceStartup + (FullStory || NativeCrafting.Enabled ? .03f : .25f);
                    if (campaign.Current.Presentation.Options.Count > 0)
                    {
                        // Options are chosen by a fixed priority: accept final commission, open
                        // royal invitation, next invitation page, close newspaper, next newspaper
                        // page, and otherwise the fallback choice.
                        int close = campaign.Current.Presentation.Options.IndexOf("Close newspaper"), page = campaign.Current.Presentation.Options.IndexOf("Next newspaper page");
                        int accept = campaign.Current.Presentation.Options.IndexOf("Accept final commission");
                        int invite = campaign.Current.Presentation.Options.IndexOf("Open royal invitation");
                        int inviteNext = campaign.Current.Presentation.Options.IndexOf("Next invitation page");
                        // With the last-choice setting, pick the last answer
                        // outside the shop's own prompts; otherwise the first.
                        int useful = Environment.GetEnvironmentVariable("DRESSMAKER_COOP_STORY_CHOICES") == "last" && campaign.Current.Presentation.Speaker != "Shared boutique" ? campaign.Current.Presentation.Options.Count - 1 : 0;
                        CampaignActions.Control(campaign, "option", accept >= 0 ? accept : invite >= 0 ? invite : inviteNext >= 0 ? inviteNext : close >= 0 ? close : page >= 0 ? page : useful);
                    }
                    else CampaignActions.Control(campaign, "continue", 0);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Decodes the authoritative progress and compares story flags exactly, and numeric
        /// variables and relationships within 0.0001. Each comparison needs equal counts plus every
        /// key present locally, so extra local keys fail the count test.
        /// </summary>
        static void CheckStoryState(CampaignSession campaign, Action<bool, string> check)
        {
            var payload = CampaignCodec.Decode(campaign.Current.Progress);
            var local = PlayerProgress.Current;
            bool flags = payload.storyFlags.Count == local.storyFlags.Count && payload.storyFlags.All(p => local.storyFlags.ContainsKey(p.Key) && local.storyFlags[p.Key] == p.Value);
            bool variables = payload.numericVariables.Count == local.numericVariables.Count && payload.numericVariables.All(p => local.numericVariables.ContainsKey(p.Key) && Math.Abs(local.numericVariables[p.Key] - p.Value) < .0001f);
            bool relationships = payload.characterRelationships.Count == local.characterRelationships.Count && payload.characterRelationships.All(p => local.characterRelationships.ContainsKey(p.Key) && Math.Abs(local.characterRelationships[p.Key] - p.Value) < .0001f);
            check(flags && variables && relationships, "Story flags, dialogue variables and NPC relationships match the authoritative campaign");
        }

        /// <summary>
        /// Hashes "root/kind/step" with SHA-256 and makes a GUID from the first 16 bytes, written
        /// as 32 hex digits. The same inputs always give the same id on both processes.
        /// </summary>
        static string CommandId(string root, string kind, int step)
        {
            using (var digest = SHA256.Create())
                return new Guid(digest.ComputeHash(Encoding.UTF8.GetBytes(root + "/" + kind + "/" + step)).Take(16).ToArray()).ToString("N");
        }


        /// <summary>
        /// Checks the shared cursors. Each side places a test cursor (host at 35% of the width,
        /// client at 70%) and checks that the partner's cursor lands within 2% of the width of the
        /// other side's value. It then saves previews, switches to different screens to check
        /// hiding, and checks that losing focus hides the local cursor before restoring the test
        /// overrides.
        /// </summary>
        static IEnumerator CursorChecks(CoopPlugin plugin, string root, string role, string other, float deadline, Action<bool, string> check)
        {
            var cursors = plugin.Cursors;
            cursors.TestScreen = "shared-cursor-check";
            cursors.TestPoint = new Vector2(Screen.width * (role == "host" ? .35f : .7f), Screen.height * .5f);
            while (!cursors.PartnerVisible) { TimeLimit(deadline, plugin.Campaign); yield return null; }
            // 25 frames let the partner's cursor position settle before it is measured.
            for (int i = 0; i < 25; i += 1) yield return null;
            check(Math.Abs(cursors.PartnerPoint.x / Screen.width - (role == "host" ? .7f : .35f)) < .02f, "Partner cursor reaches the other native game at the correct normalized position");
            File.WriteAllText(Path.Combine(root, role + "-cursor-shown.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-cursor-shown.done"))) { TimeLimit(deadline, plugin.Campaign); yield return null; }
            string screenshot = Path.Combine(root, role + "-cursors.png");
            cursors.SavePreview(screenshot);
            while (!File.Exists(screenshot) || !File.Exists(Path.Combine(root, other + "-cursors.png"))) { TimeLimit(deadline, plugin.Campaign); yield return null; }
            cursors.TestScreen = role + "-different-room";
            // Waits until the partner's sample reports the partner's own different-room screen, so
            // the visibility check uses a fresh sample.
            while (cursors.PartnerSample == null || cursors.PartnerSample.Screen != other + "-different-room") { TimeLimit(deadline, plugin.Campaign); yield return null; }
            check(!cursors.PartnerVisible, "Partner cursor is hidden when players view different rooms");
            File.WriteAllText(Path.Combine(root, role + "-cursor-hidden.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-cursor-hidden.done"))) { TimeLimit(deadline, plugin.Campaign); yield return null; }
            cursors.FocusChanged(false);
            for (int i = 0; i < 3; i += 1) yield return null;
            check(!cursors.Outgoing.Visible, "Switching away from the game hides local cursor presence");
            cursors.FocusChanged(true);
            cursors.TestScreen = null; cursors.TestPoint = null;
        }


        /// <summary>
        /// Checks live mirroring before drafting. The host writes three tape measurements and waits
        /// for the guest's bodice choice, read from client-bodice.txt, to appear in its own
        /// sketchbook. The guest changes the bodice, publishes the choice, and waits for the host's
        /// exact measurements on its paper. Each side allows 20 seconds.
        /// </summary>
        static IEnumerator LiveDesignChecks(CoopPlugin plugin, string root, string role, string other, float deadline, Action<bool, string> check)
        {
            Debug.Log("COOP_CAMPAIGN_STAGE live sketchbook and tape");
            var campaign = plugin.Campaign;
            while (campaign.Frozen || plugin.Design.Outgoing == null) { TimeLimit(deadline, campaign); yield return null; }
            File.WriteAllText(Path.Combine(root, role + "-live-design-ready.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-live-design-ready.done"))) { TimeLimit(deadline, campaign); yield return null; }
            var measuring = (MeasuringScene)AccessTools.Field(typeof(GameManager), "measuring").GetValue(Framework.SingletonBehaviour<GameManager>.Instance);
            var paper = (MeasurePaper)AccessTools.Field(typeof(PersonMeasurer), "paper").GetValue(AccessTools.Field(typeof(MeasuringScene), "personMeasurer").GetValue(measuring));
            var designBook = Framework.SingletonBehaviour<Sketchbook>.Instance;
            var selectedBodice = AccessTools.Field(typeof(Sketchbook), "_selectedBodice");
            var selectedVariant = AccessTools.Field(typeof(Sketchbook), "_selectedBodiceVariant");
            if (role == "host")
            {
                // These exact values are what the guest's paper fields are compared against.
                paper.SetBustMeasurement(93.5f); paper.SetWaistMeasurement(71.25f); paper.SetHipsMeasurement(98.75f);
                while (!File.Exists(Path.Combine(root, "client-bodice.txt"))) { TimeLimit(deadline, campaign); yield return null; }
                var clientBodice = File.ReadAllText(Path.Combine(root, "client-bodice.txt"));
                string current = null;
                float until = Time.realtimeSinceStartup + 20f;
                while (Time.realtimeSinceStartup < until)
                {
                    var value = selectedBodice.GetValue(designBook) as Framework.ScriptableEnum;
                    // Builds a "guid#variant" string, lower-case GUID or empty, in the same format
                    // the guest writes.
                    current = (value == null ? "" : value.GUID.ToLowerInvariant()) + "#" + selectedVariant.GetValue(designBook);
                    if (current == clientBodice) break;
                    yield return null;
                }
                check(current == clientBodice, "The partner's sketchbook choice appears in this player's sketchbook before drafting");
            }
            else
            {
                var current = selectedBodice.GetValue(designBook) as BodiceDefinition;
                int variant = (int)selectedVariant.GetValue(designBook);
                // Prefers a bodice different from the current one. If there is none, it advances
                // the variant, wrapping with modulo, provided the current bodice has more than one
                // variation.
                var selected = PlayerProgress.Current.unlockedPatterns.OfType<BodiceDefinition>().FirstOrDefault(b => b != current);
                if (selected != null) { selectedBodice.SetValue(designBook, selected); selectedVariant.SetValue(designBook, 0); }
                else if (current != null && current.variations.Count > 1) selectedVariant.SetValue(designBook, (variant + 1) % current.variations.Count);
                var bodice = selectedBodice.GetValue(designBook) as BodiceDefinition;
                File.WriteAllText(Path.Combine(root, "client-bodice.txt"), (bodice == null ? "" : bodice.GUID.ToLowerInvariant()) + "#" + selectedVariant.GetValue(designBook));
                float until = Time.realtimeSinceStartup + 20f;
                Func<bool> copied = () => (bool)AccessTools.Field(typeof(MeasurePaper), "_bodyHipsHasMeasurement").GetValue(paper)
                    && (float)AccessTools.Field(typeof(MeasurePaper), "_bustCm").GetValue(paper) == 93.5f
                    && (float)AccessTools.Field(typeof(MeasurePaper), "_waistCm").GetValue(paper) == 71.25f
                    && (float)AccessTools.Field(typeof(MeasurePaper), "_hipsCm").GetValue(paper) == 98.75f;
                while (!copied() && Time.realtimeSinceStartup < until) yield return null;
                check(copied(), "The partner's tape measurements appear on this player's measuring paper before confirming");
            }
            File.WriteAllText(Path.Combine(root, role + "-live-design.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-live-design.done"))) { TimeLimit(deadline, campaign); yield return null; }
        }

        /// <summary>
        /// Checks the mannequin sizing. Both sides open the sketchbook, the guest clicks Draft and
        /// must land on the measuring scene, and the host must follow there. After the host's
        /// marker, the guest turns the gear held as bust to 0.3125, and the host must see that
        /// value within 0.0001.
        /// </summary>
        static IEnumerator SizingChecks(CoopPlugin plugin, string root, string role, string other, float deadline, Action<bool, string> check)
        {
            Debug.Log("COOP_CAMPAIGN_STAGE shared mannequin sizing");
            var campaign = plugin.Campaign;
            var manager = Framework.SingletonBehaviour<GameManager>.Instance;
            plugin.Work.Profile.Navigate(GameManager.Scene.Sketchbook);
            for (int i = 0; i < 8; i += 1) yield return null;
            File.WriteAllText(Path.Combine(root, role + "-sizing-ready.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-sizing-ready.done"))) { TimeLimit(deadline, campaign); yield return null; }
            var measuring = (MeasuringScene)AccessTools.Field(typeof(GameManager), "measuring").GetValue(manager);
            var gears = (Gear[])AccessTools.Field(typeof(MeasuringScene), "gears").GetValue(measuring);
            // Picks the gear whose private bodyPart field converts to 0 and keeps it as bust.
            var bust = gears.First(g => Convert.ToInt32(AccessTools.Field(typeof(Gear), "bodyPart").GetValue(g)) == 0);
            var valueField = AccessTools.Field(typeof(Gear), "_value");
            if (role == "client")
            {
                AccessTools.Method(typeof(Sketchbook), "OnDraftButtonClicked").Invoke(Framework.SingletonBehaviour<Sketchbook>.Instance, new object[] { false });
                check(manager.CurrentScene == GameManager.Scene.Measuring, "The sketchbook's Draft button opens the mannequin sizing in the shared shop");
                while (!File.Exists(Path.Combine(root, "host-followed-sizing.done"))) { TimeLimit(deadline, campaign); yield return null; }
                // A short stand-off lets the host's stale CloseScene retries
                // conclude before the gear turn is sent, so a delayed close is
                // not mistaken for closing the mirrored room.
                yield return new WaitForSecondsRealtime(.5f);
                // Invokes the gear's private ApplyValue so the turn goes through the game's own
                // handler.
                AccessTools.Method(typeof(Gear), "ApplyValue").Invoke(bust, new object[] { .3125f });
            }
            else
            {
                // Wait for the partner's Draft click to bring this player to
                // the mannequin, then prove the partner's gear turn lands here.
                float until = Time.realtimeSinceStartup + 20f;
                while (manager.CurrentScene != GameManager.Scene.Measuring && Time.realtimeSinceStartup < until) yield return null;
                check(manager.CurrentScene == GameManager.Scene.Measuring, "The partner's Draft click takes this player to the mannequin sizing too");
                File.WriteAllText(Path.Combine(root, "host-followed-sizing.done"), "ok");
                until = Time.realtimeSinceStartup + 20f;
                while (Math.Abs((float)valueField.GetValue(bust) - .3125f) > .0001f && Time.realtimeSinceStartup < until) yield return null;
                check(Math.Abs((float)valueField.GetValue(bust) - .3125f) <= .0001f, "The partner's mannequin gear turn appears on this player's mannequin");
            }
            File.WriteAllText(Path.Combine(root, role + "-sizing.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-sizing.done"))) { TimeLimit(deadline, campaign); yield return null; }
        }


        /// <summary>
        /// Checks the cutting-table cursor. Both sides go to the cutting table and place a test
        /// cursor. Once the partner's sample carries a world position, its point is projected
        /// through the local interaction camera and must be within 5 pixels of the drawn partner
        /// cursor.
        /// </summary>
        static IEnumerator CuttingCursorChecks(CoopPlugin plugin, string root, string role, string other, float deadline, Action<bool, string> check)
        {
            plugin.Work.Profile.Navigate(GameManager.Scene.CuttingTable);
            for (int i = 0; i < 8; i += 1) yield return null;
            plugin.Cursors.TestPoint = new Vector2(Screen.width * (role == "host" ? .4f : .65f), Screen.height * .6f);
            while (!plugin.Cursors.PartnerVisible || !plugin.Cursors.PartnerSample.World) { TimeLimit(deadline, plugin.Campaign); yield return null; }
            // A 1.5-second real-time pause lets the partner's world sample settle before it is
            // read.
            yield return new WaitForSecondsRealtime(1.5f);
            var sample = plugin.Cursors.PartnerSample;
            var expected = Framework.SingletonBehaviour<SharedPanelInteractor>.Instance.InteractionCamera.WorldToScreenPoint(new Vector3(sample.Point.X, sample.Point.Y, sample.Point.Z));
            check(Vector2.Distance(plugin.Cursors.PartnerPoint, expected) < 5f, "Cutting-table cursor projects the partner's fabric position through the local camera");
            plugin.Cursors.SavePreview(Path.Combine(root, role + "-table-cursors.png"));
            File.WriteAllText(Path.Combine(root, role + "-table-cursors.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-table-cursors.done"))) { TimeLimit(deadline, plugin.Campaign); yield return null; }
            plugin.Cursors.TestPoint = null;
        }

        /// <summary>
        /// Runs two rounds, guest first and then host. In each round the target drops its own
        /// connection and must come back as exactly one new generation, with two players and the
        /// host connected, and then buy one item. The other side must keep its generation and
        /// connection. Both then wait for the local gold to equal the shared gold.
        /// </summary>
        static IEnumerator ReconnectChecks(CoopPlugin plugin, ShopEntry item, string root, string role, string other, float deadline, Action<bool, string> check)
        {
            // A guest can disconnect and reconnect without restarting its
            // game; then the host's own connection drops while its server
            // keeps running.
            var campaign = plugin.Campaign;
            foreach (var target in new[] { "client", "host" })
            {
                Debug.Log("COOP_CAMPAIGN_STAGE reconnect " + target);
                File.WriteAllText(Path.Combine(root, role + "-reconnect-" + target + "-ready.done"), "ok");
                while (!File.Exists(Path.Combine(root, other + "-reconnect-" + target + "-ready.done"))) { TimeLimit(deadline, campaign); yield return null; }
                int generation = plugin.Generation;
                if (role == target)
                {
                    plugin.DropConnectionForTest();
                    while (plugin.Generation == generation || !plugin.Work.Connected || campaign.PlayerCount != 2 || !campaign.HostConnected) { TimeLimit(deadline, campaign); yield return null; }
                    // Exactly one reconnect is expected: the generation must rise by one, not
                    // more.
                    check(plugin.Generation == generation + 1, role == "host" ? "Host's own dropped connection reconnects while its server keeps running" : "Dropped guest connection reconnects without restarting the game");
                    string purchase = Guid.NewGuid().ToString("N");
                    campaign.Buy(item.Key, 1, purchase);
                    while (!campaign.Current.Seen.Contains(purchase)) { TimeLimit(deadline, campaign); yield return null; }
                    check(campaign.Current.Receipts.Any(r => r.Id == purchase), "A reconnected player's purchase is processed by the shared session");
                    File.WriteAllText(Path.Combine(root, role + "-reconnected-" + target + ".done"), "ok");
                }
                else
                {
                    while (!File.Exists(Path.Combine(root, other + "-reconnected-" + target + ".done"))) { TimeLimit(deadline, campaign); yield return null; }
                    check(plugin.Generation == generation && plugin.Work.Connected, "A partner's reconnect leaves this player's connection open");
                }
                while (campaign.PlayerCount != 2 || !campaign.HostConnected || PlayerProgress.Current.gold != campaign.Current.Gold) { TimeLimit(deadline, campaign); yield return null; }
                check(campaign.Current.Busy == null && !campaign.Fatal, "Both players, host authority and the shared balance are restored after the " + (target == "host" ? "host" : "guest") + " reconnects");
                File.WriteAllText(Path.Combine(root, role + "-reconnect-" + target + "-done.done"), "ok");
                while (!File.Exists(Path.Combine(root, other + "-reconnect-" + target + "-done.done"))) { TimeLimit(deadline, campaign); yield return null; }
            }
        }


        /// <summary>
        /// Checks refusal feedback. The host declines only submit intents while the guest runs its
        /// requests, and the guest expects three exact error texts: a purchase it cannot afford, a
        /// submission the partner declined, and a finish the host rejected. Both sides then wait
        /// for the queue to drain before the final handshake.
        /// </summary>
        static IEnumerator FeedbackChecks(CoopPlugin plugin, string root, string role, string other, float deadline, Action<bool,string> check)
        {
            // Native refusals can be on either side. Both must carry their
            // exact reason back to the requesting profile rather than showing
            // a generic coop error or leaving the native call stuck.
            Debug.Log("COOP_CAMPAIGN_STAGE rejected action feedback");
            var campaign = plugin.Campaign;
            if (role == "client")
            {
                // Finds the cheapest entry for which 100 units cost more than the current gold.
                // The long multiplication keeps large costs from overflowing int. If no entry
                // qualifies, the purchase check is skipped.
                var declinedByHost = campaign.Current.Catalog.Where(e => e.Cost * 100L > campaign.Current.Gold).OrderBy(e => e.Cost).FirstOrDefault();
                if (declinedByHost != null)
                {
                    // Error is cleared before each request so the next check sees only that
                    // request's reason.
                    campaign.Error = null;
                    string purchase = campaign.Buy(declinedByHost.Key, 100);
                    while (!campaign.Current.Seen.Contains(purchase) || campaign.Error == null) { TimeLimit(deadline, campaign); yield return null; }
                    check(campaign.Error == "Not enough shared coins", "A rejected purchase reports its own reason to the buyer");
                }
                campaign.Error = null;
                var declined = campaign.Action("submit", campaign.Current.ActiveQuest);
                while (!campaign.Current.Seen.Contains(declined) || campaign.Error == null) { TimeLimit(deadline, campaign); yield return null; }
                check(campaign.Error == "Your partner declined that" && !campaign.Current.Queue.Any(intent => intent.Id == declined), "A submission the partner declines is dropped and the requester is told");

                campaign.Error = null;
                var rejected = campaign.Action("finish", campaign.Current.ActiveQuest);
                while (!campaign.Current.Seen.Contains(rejected) || campaign.Error == null) { TimeLimit(deadline, campaign); yield return null; }
                check(campaign.Error.StartsWith("The host could not do that: Finish cutting", StringComparison.Ordinal), "The guest is told why the host rejected its shared action, not an earlier unrelated error");
                File.WriteAllText(Path.Combine(root, "client-feedback.done"), "ok");
            }
            else
            {
                // For the host, other + "-feedback.done" is client-feedback.done. Until that file
                // appears, every awaiting submit from the partner is declined.
                while (!File.Exists(Path.Combine(root, other + "-feedback.done"))) { ApprovePartner(campaign, intent => intent.Action == "submit"); TimeLimit(deadline, campaign); yield return null; }
            }
            // Both sides wait until nothing is busy, queued, frozen or switching profile, so later
            // stages start from a settled session.
            while (campaign.Current.Busy != null || campaign.Current.Queue.Count > 0 || campaign.Frozen || plugin.Work.Profile.Busy) { TimeLimit(deadline, campaign); yield return null; }
            File.WriteAllText(Path.Combine(root, role + "-feedback-settled.done"), "ok");
            while (!File.Exists(Path.Combine(root, other + "-feedback-settled.done"))) { TimeLimit(deadline, campaign); yield return null; }
            campaign.Error = null;
        }

        /// <summary>
        /// Throws InvalidOperationException when the session reports a fatal error or real time
        /// passes the deadline. The message combines the campaign error, the work error and the
        /// busy id, or "none" when no campaign is current.
        /// </summary>
        static void TimeLimit(float deadline, CampaignSession campaign)
        {
            if (campaign.Fatal || Time.realtimeSinceStartup > deadline) throw new InvalidOperationException(
                "Campaign runtime: " + campaign.Error + "; work=" + CoopPlugin.Instance.Work.Error +
                "; busy=" + (campaign.Current == null ? "none" : campaign.Current.Busy));
        }
    }
}
