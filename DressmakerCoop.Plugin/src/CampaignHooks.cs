/*
 * Routes the game's state-changing actions through a co-op campaign session by way of Harmony
 * patches. Install hooks game methods to the prefixes, postfix and transpiler in this class. Most
 * prefixes let the original run when no campaign is active or while the session reports
 * Dispatching. Otherwise they send the action and its arguments to the session and skip the
 * original. Gold, prestige and relationship changes go through only on a processing host,
 * accessory stock changes need the "decor" work item, dialogue mouse reads are rerouted to
 * CampaignActions, and file paths are redirected into a co-op cache folder.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace DressmakerCoop.Plugin
{
    internal static class CampaignHooks
    {
        /// <summary>
        /// Null until the plugin instance exists, so every use goes through Active first.
        /// </summary>
        private static CampaignSession Campaign
        {
            get { return CoopPlugin.Instance == null ? null : CoopPlugin.Instance.Campaign; }
        }

        /// <summary>
        /// Needs both a session and its Active flag; with either missing, each prefix falls back to
        /// the game's own behaviour.
        /// </summary>
        private static bool Active
        {
            get { return Campaign != null && Campaign.Active; }
        }

        /// <summary>
        /// The prefix argument of Patch is the name of a private static method of this class,
        /// looked up by Harmony, so renaming one of those methods requires changing its string here
        /// too.
        /// </summary>
        public static void Install(Harmony harmony)
        {
            Patch(harmony, typeof(ShopItemInfo), "Buy", "Buy");
            Patch(harmony, typeof(FrontDesk), "RingBell", "Bell");
            Patch(harmony, typeof(FrontDesk), "StartPresentationLoop", "Presentation");
            Patch(harmony, typeof(MannequinScene), "FinishDress", "Finish");
            Patch(harmony, typeof(GameManager), "SubmitCommission", "Submit");
            Patch(harmony, typeof(PlayerProgress), "SwitchActiveCommission", "Select");
            Patch(harmony, typeof(PlayerProgress), "UpdateCharacterMeasurements", "Measure");
            Patch(harmony, typeof(MeasurePaper), "ConfirmBodyMeasurement", "Accept");
            Patch(harmony, typeof(Sketchbook), "SpawnPatterns", "Draft");
            Patch(harmony, typeof(Sketchbook), "CreateNewNonCommissionedQuest", "Free");
            Patch(harmony, typeof(PhotoScene), "ConfirmSell", "Sell");
            Patch(harmony, typeof(PhotoScene), "ContinueWorking", "Continue");
            Patch(harmony, typeof(PhotoScene), "OnGiftCharacterSelected", "Gift");
            Patch(harmony, typeof(PlayerProgress), "ConsumeAccessory", "Consume");
            Patch(harmony, typeof(PlayerProgress), "AddAccessoryItem", "ReturnAccessory");
            // These three targets share one prefix, so the same host-processing rule governs gold,
            // prestige and relationship changes.
            Patch(harmony, typeof(GameManager), "AddGold", "Authority");
            Patch(harmony, typeof(GameManager), "ModifyPrestige", "Authority");
            Patch(harmony, typeof(GameManager), "ModifyRelationship", "Authority");
            // Registered as a postfix, so the session is told only after PlayEndingSequence has
            // run.
            harmony.Patch(AccessTools.Method(typeof(GameManager), "PlayEndingSequence"), null,
                new HarmonyMethod(typeof(CampaignHooks), "EndingStarted"));
            Patch(harmony, typeof(TutorialManager), "StartTutorial", "NoTutorial");
            Patch(harmony, typeof(DialoguePresenter), "RunLineAsync", "Line");
            // The parameter list picks this exact RunOptionsAsync overload; Line is its prefix,
            // just as it is for RunLineAsync.
            harmony.Patch(AccessTools.Method(typeof(DialoguePresenter), "RunOptionsAsync", new Type[]
            {
                typeof(Yarn.Unity.DialogueOption[]), typeof(Yarn.Unity.LineCancellationToken)
            }), new HarmonyMethod(typeof(CampaignHooks), "Line"));
            // RunLineAsync's body runs in a nested non-public type whose name starts with
            // "<RunLineAsync>"; its MoveNext holds the mouse reads, so the transpiler goes there,
            // and Install throws rather than leave dialogue input unrouted.
            Type lineRunner = Array.Find(typeof(DialoguePresenter).GetNestedTypes(BindingFlags.NonPublic),
                delegate(Type t) { return t.Name.StartsWith("<RunLineAsync>"); });
            if (lineRunner == null)
            {
                throw new InvalidOperationException("Unsupported dialogue presenter");
            }
            harmony.Patch(AccessTools.Method(lineRunner, "MoveNext"), null, null,
                new HarmonyMethod(typeof(CampaignHooks), "DialogueInput"));
            // Same lookup for the gossip report's RevealRoutine, whose MoveNext gets the same
            // input rewrite.
            Type newspaper = Array.Find(typeof(GossipReport).GetNestedTypes(BindingFlags.NonPublic),
                delegate(Type t) { return t.Name.StartsWith("<RevealRoutine>"); });
            if (newspaper == null)
            {
                throw new InvalidOperationException("Unsupported newspaper presenter");
            }
            harmony.Patch(AccessTools.Method(newspaper, "MoveNext"), null, null,
                new HarmonyMethod(typeof(CampaignHooks), "DialogueInput"));
            // Same again for the knighthood scene's RevealRoutine.
            Type royal = Array.Find(typeof(KnighthoodScene).GetNestedTypes(BindingFlags.NonPublic),
                delegate(Type t) { return t.Name.StartsWith("<RevealRoutine>"); });
            if (royal == null)
            {
                throw new InvalidOperationException("Unsupported royal invitation presenter");
            }
            harmony.Patch(AccessTools.Method(royal, "MoveNext"), null, null,
                new HarmonyMethod(typeof(CampaignHooks), "DialogueInput"));
            Patch(harmony, typeof(GossipReportPresenter), "RunLineAsync", "Line");
            Patch(harmony, typeof(FileSystem), "GetAbsolutePath", "CachePath");
        }

        /// <summary>
        /// Registers only a prefix; a bool prefix returning false skips the original method.
        /// </summary>
        private static void Patch(Harmony h, Type type, string method, string prefix)
        {
            h.Patch(AccessTools.Method(type, method), new HarmonyMethod(typeof(CampaignHooks), prefix));
        }

        /// <summary>
        /// True lets the original run. Without a campaign it always runs; a host runs it only while
        /// Processing; a client never does.
        /// </summary>
        private static bool Authority()
        {
            return !Active || (Campaign.IsHost && Campaign.Processing);
        }

        private static void EndingStarted()
        {
            if (Active)
            {
                Campaign.MarkEndingStarted();
            }
        }

        /// <summary>
        /// Rewrites calls to InputReader's LeftMouse and LeftMouseDown getters into calls to
        /// CampaignActions.DialogueClick and NewspaperClick. Only the call target changes, and
        /// every other instruction passes through untouched.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> DialogueInput(
            System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions)
        {
            foreach (HarmonyLib.CodeInstruction instruction in instructions)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(InputReader) && method.Name == "get_LeftMouse")
                {
                    instruction.operand = AccessTools.Method(typeof(CampaignActions), "DialogueClick");
                }
                if (method != null && method.DeclaringType == typeof(InputReader) && method.Name == "get_LeftMouseDown")
                {
                    instruction.operand = AccessTools.Method(typeof(CampaignActions), "NewspaperClick");
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// Skips the tutorial whenever a campaign is active or the game was launched as co-op.
        /// </summary>
        private static bool NoTutorial()
        {
            return !Active && !CoopLaunch.InCoopGame;
        }

        /// <summary>
        /// Returns void, so the dialogue method always runs; only the host reports the new line.
        /// </summary>
        private static void Line()
        {
            if (Active && Campaign.IsHost)
            {
                CampaignActions.LineStarted();
            }
        }

        /// <summary>
        /// Outside a campaign the loop runs only in a non-co-op game. Clients and a host that is
        /// not processing skip it. A processing host starts the deferred loop and stores it in
        /// _presentationLoop, so a second call while the field is set starts nothing.
        /// </summary>
        private static bool Presentation(FrontDesk __instance)
        {
            if (!Active)
            {
                return !CoopLaunch.InCoopGame;
            }
            if (!Campaign.IsHost || !Campaign.Processing)
            {
                return false;
            }
            FieldInfo field = AccessTools.Field(typeof(FrontDesk), "_presentationLoop");
            if (field.GetValue(__instance) == null)
            {
                field.SetValue(__instance, __instance.StartCoroutine(DeferredPresentation(__instance)));
            }
            return false;
        }

        /// <summary>
        /// Waits one frame and then runs the game's private PresentationLoop as a nested coroutine.
        /// </summary>
        private static System.Collections.IEnumerator DeferredPresentation(FrontDesk desk)
        {
            yield return null;
            yield return (IEnumerator)AccessTools.Method(typeof(FrontDesk), "PresentationLoop").Invoke(desk, null);
        }

        /// <summary>
        /// Reads the shop item's private fields and sends a purchase key such as
        /// "fabric/&lt;lowercased guid&gt;" with the length. While active, the original purchase is
        /// always skipped, even when both fabric and accessory are null.
        /// </summary>
        private static bool Buy(ShopItemInfo __instance)
        {
            if (!Active)
            {
                return true;
            }
            Fabric fabric = (Fabric)AccessTools.Field(typeof(ShopItemInfo), "_fabric").GetValue(__instance);
            AccessoryDefinition accessory = (AccessoryDefinition)AccessTools.Field(
                typeof(ShopItemInfo), "_accessory").GetValue(__instance);
            int length = (int)AccessTools.Field(typeof(ShopItemInfo), "_length").GetValue(__instance);
            if (fabric != null) Campaign.Buy("fabric/" + fabric.GUID.ToLowerInvariant(), length);
            else if (accessory != null) Campaign.Buy("accessory/" + accessory.GUID.ToLowerInvariant(), length);
            return false;
        }

        /// <summary>
        /// Bell and the single-line prefixes below share one pattern: they pass through outside a
        /// campaign or while dispatching, otherwise they send a named action and suppress the
        /// original.
        /// </summary>
        private static bool Bell() { if (!Active || Campaign.Dispatching) return true; Campaign.Action("bell"); return false; }
        private static bool Finish() { if (!Active || Campaign.Dispatching) return true; Campaign.Action("finish", Campaign.Current.ActiveQuest); return false; }
        private static bool Submit() { if (!Active || Campaign.Dispatching) return true; Campaign.Action("submit", Campaign.Current.ActiveQuest); return false; }
        /// <summary>
        /// Sends the lowercased quest GUID together with the index. An index outside
        /// activeCommissions is dropped without sending, and the original is still skipped.
        /// </summary>
        private static bool Select(int __0) { if (!Active || Campaign.Dispatching) return true; PlayerProgress p = PlayerProgress.Current; if (__0 >= 0 && __0 < p.activeCommissions.Count) Campaign.Action("select", p.activeCommissions[__0].questDefinition.GUID.ToLowerInvariant(), __0); return false; }
        /// <summary>
        /// The bust, waist and hips arguments go into a DesignSpec attached to a "measure" action
        /// for that character.
        /// </summary>
        private static bool Measure(CharacterDefinition __0, float __1, float __2, float __3) { if (!Active || Campaign.Dispatching) return true; Campaign.Action("measure", __0.GUID.ToLowerInvariant(), 0, new DesignSpec { Bust = __1, Waist = __2, Hips = __3 }); return false; }
        /// <summary>
        /// Measurements confirmed in the mannequin scene pass through to the game; only body
        /// measurements for the proposed quest become an "accept" action.
        /// </summary>
        private static bool Accept(MeasurePaper __instance) { if (!Active || Campaign.Dispatching) return true; MeasuringScene scene = (MeasuringScene)AccessTools.Field(typeof(GameManager), "measuring").GetValue(Framework.SingletonBehaviour<GameManager>.Instance); if (scene.IsMannequinScene) return true; Campaign.Action("accept", Campaign.Current.ProposedQuest, 0, new DesignSpec { Bust = (float)AccessTools.Field(typeof(MeasurePaper), "_bustCm").GetValue(__instance), Waist = (float)AccessTools.Field(typeof(MeasurePaper), "_waistCm").GetValue(__instance), Hips = (float)AccessTools.Field(typeof(MeasurePaper), "_hipsCm").GetValue(__instance) }); return false; }
        /// <summary>
        /// Gathers the sketchbook's selected parts, their variants and the incoming measurements
        /// into one "design" action for the active quest.
        /// </summary>
        private static bool Draft(Sketchbook __instance, Measurements __0)
        {
            if (!Active || Campaign.Dispatching) return true;
            DesignSpec d = new DesignSpec { Bodice = Id(__instance, "_selectedBodice"), Skirt = Id(__instance, "_selectedSkirt"), Collar = Id(__instance, "_selectedCollar"), Sleeves = Id(__instance, "_selectedSleeve"), BodiceVariant = Variant(__instance, "_selectedBodiceVariant"), SkirtVariant = Variant(__instance, "_selectedSkirtVariant"), CollarVariant = Variant(__instance, "_selectedCollarVariant"), SleeveVariant = Variant(__instance, "_selectedSleeveVariant"), Bust = __0.bust, Waist = __0.waist, Hips = __0.hips };
            Campaign.Action("design", Campaign.Current.ActiveQuest, 0, d);
            return false;
        }
        /// <summary>
        /// Null when the field is unset or holds something other than a ScriptableEnum; otherwise
        /// its lowercased GUID.
        /// </summary>
        private static string Id(Sketchbook book, string field)
        {
            Framework.ScriptableEnum value = AccessTools.Field(typeof(Sketchbook), field).GetValue(book) as Framework.ScriptableEnum;
            return value == null ? null : value.GUID.ToLowerInvariant();
        }
        /// <summary>
        /// Unboxes the variant field directly, so the field must hold an int.
        /// </summary>
        private static int Variant(Sketchbook book, string field) { return (int)AccessTools.Field(typeof(Sketchbook), field).GetValue(book); }
        private static bool Free() { if (!Active || Campaign.Dispatching) return true; Campaign.Action("free"); return false; }
        private static bool Sell() { if (!Active || Campaign.Dispatching) return true; Campaign.Action("sell", Campaign.Current.ActiveQuest); return false; }
        private static bool Continue() { if (!Active || Campaign.Dispatching) return true; Campaign.Action("continue", Campaign.Current.ActiveQuest); return false; }
        /// <summary>
        /// Sends the chosen quest's lowercased GUID as the gift target.
        /// </summary>
        private static bool Gift(QuestDefinition __0) { if (!Active || Campaign.Dispatching) return true; Campaign.Action("gift", __0.GUID.ToLowerInvariant()); return false; }

        /// <summary>
        /// A processing host consumes directly. Anyone else must own "decor", or the consumption is
        /// blocked. When allowed, the stock change is sent as a negative delta (consuming 1.5
        /// records -1.5) and the original still runs.
        /// </summary>
        private static bool Consume(AccessoryDefinition __0, float __1)
        {
            if (!Active || (Campaign.IsHost && Campaign.Processing)) return true;
            if (!CoopPlugin.Instance.Work.Own("decor")) return false;
            Campaign.Stock(__0, -__1);
            return true;
        }
        /// <summary>
        /// Mirrors Consume with a positive delta, so returning 2 accessories records +2.
        /// </summary>
        private static bool ReturnAccessory(AccessoryDefinition __0, float __1)
        {
            if (!Active || (Campaign.IsHost && Campaign.Processing)) return true;
            if (!CoopPlugin.Instance.Work.Own("decor")) return false;
            Campaign.Stock(__0, __1);
            return true;
        }

        /// <summary>
        /// Maps game file paths into ConfigPath/DressmakerCoop/native-cache during a campaign. For
        /// example, "saves/slot1.json" becomes root/saves/slot1.json. A rooted path is mapped only
        /// when it lies under persistentDataPath, and it keeps its remainder below that folder;
        /// other rooted paths keep the game's own result.
        /// </summary>
        private static bool CachePath(string __0, ref string __result)
        {
            if (!Active || RuntimeCheck.Enabled)
            {
                return true;
            }
            // A null argument is treated as empty, which maps to the cache root itself.
            string value = __0 ?? "";
            if (Path.IsPathRooted(value))
            {
                string native = Path.GetFullPath(Application.persistentDataPath) + Path.DirectorySeparatorChar;
                // The prefix check ignores case, and the trailing separator keeps a sibling folder
                // whose name only starts the same way from matching.
                if (!Path.GetFullPath(value).StartsWith(native, System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                value = Path.GetFullPath(value).Substring(native.Length);
            }
            string root = Path.GetFullPath(Path.Combine(Paths.ConfigPath, "DressmakerCoop", "native-cache"));
            __result = Path.GetFullPath(Path.Combine(root, value));
            // GetFullPath resolves ".." segments, so a relative value such as "..\x" can land
            // outside root. Throwing here stops the write rather than letting it leave the co-op
            // folder; the root itself, asked for with an empty value, stays inside.
            if (__result != root && !__result.StartsWith(root + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Native cache path escaped the co-op folder");
            }
            return false;
        }
    }
}
