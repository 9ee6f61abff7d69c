/*
 * Moves the game into the shared co-op campaign, then keeps pushing the campaign session until it
 * becomes active. Go sets the co-op flags and points save progress at the fixed slot, resetting it
 * through reflection. It then runs SaveSlotPopup's slot-click load, behind a screen wipe when one
 * exists. Tick runs every frame from CoopScreen.Tick: it waits for a GameManager, toasts each new
 * session error, and after thirty seconds offers to keep trying or return to the title.
 * BackAtTitle clears the flags and detaches the session.
 */
using System.Linq;
using System.Reflection;

using UnityEngine;
using UnityEngine.SceneManagement;

using Framework;
using HarmonyLib;

using Object = UnityEngine.Object;

namespace DressmakerCoop.Plugin
{
    /// <summary>
    /// Starts the shared campaign on save slot 87.
    /// </summary>
    static class CoopLaunch
    {
        const int Slot = 87;

        /// <summary>
        /// Timers in realtimeSinceStartup seconds. The value -1 means unset, so the first Tick
        /// after Go sets a one-second warm-up and a thirty-second deadline.
        /// </summary>
        static float readyAt;
        static float nextTry;
        static float giveUpAt;
        static string lastError;
        /// <summary>
        /// While this is non-null, Tick raises no second popup. It is destroyed when the session
        /// turns active or the title returns.
        /// </summary>
        static GameObject stuck;

        /// <summary>
        /// Whether we have started the co-op campaign. A plain new game also begins on
        /// slot 87, so the slot alone must never switch the co-op mods on.
        /// </summary>
        internal static bool InCoopGame { get; private set; }

        /// <summary>
        /// Set from Go until Tick sees the session active or BackAtTitle runs. Tick does nothing
        /// while it is false.
        /// </summary>
        internal static bool Pending { get; private set; }

        internal static void Go(CoopPlugin plugin)
        {
            // A repeated Go before BackAtTitle is ignored, so the slot is not reset twice.
            if (InCoopGame)
            {
                return;
            }
            InCoopGame = Pending = true;
            giveUpAt = nextTry = readyAt = -1f;
            lastError = null;

            FieldInfo slot = AccessTools.Field(typeof(PlayerProgress), "CurrentSlot");
            slot.SetValue(slot.IsStatic ? null : PlayerProgress.Current, Slot);
            MethodInfo reset = AccessTools.Method(typeof(PlayerProgress), "Reset");
            if (reset.IsStatic)
            {
                reset.Invoke(null, null);
            }
            else if (PlayerProgress.Current != null)
            {
                reset.Invoke(PlayerProgress.Current, null);
            }

            System.Type ui = typeof(SaveSlotPopup);
            object instance = ui.GetNestedType("<>c", BindingFlags.NonPublic).GetField("<>9", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).GetValue(null);
            // Reads the object in the static <>9 field of the nested <>c type and the first
            // instance method named with the <SlotClicked> prefix. First throws if no method
            // matches.
            MethodInfo load = ui.GetNestedType("<>c", BindingFlags.NonPublic).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .First(m => m.Name.StartsWith("<SlotClicked>", System.StringComparison.Ordinal));
            System.Action go = () => load.Invoke(instance, null);
            if (SingletonBehaviour<ScreenWipe>.HasInstance)
            {
                SingletonBehaviour<ScreenWipe>.Instance.WipeOut(go);
            }
            else
            {
                go();
            }
        }

        internal static void Tick(CoopPlugin plugin)
        {
            if (!Pending || !SingletonBehaviour<GameManager>.HasInstance)
            {
                return;
            }
            CampaignSession session = plugin.Campaign;
            if (session.Active)
            {
                Pending = false;
                if (stuck != null)
                {
                    Object.Destroy(stuck);
                }
                return;
            }

            // Example: if GameManager first appears at t=5, readyAt is 6 and giveUpAt is 35.
            // Attempts run at 6, 9, 12 and so on, while connected and not already entering.
            float now = Time.realtimeSinceStartup;
            if (readyAt < 0f)
            {
                readyAt = now + 1f;
                giveUpAt = now + 30f;
            }
            if (session.Error != null && session.Error != lastError)
            {
                lastError = session.Error;
                CoopUi.Toast(session.Error);
            }
            // After 30 seconds the campaign still has not opened: say so and keep trying.
            if (now >= giveUpAt && stuck == null)
            {
                // MaxValue keeps the popup from being raised again. Keep trying moves the deadline
                // thirty seconds on.
                giveUpAt = float.MaxValue;
                stuck = CoopUi.Popup("The shared shop has not opened yet" +
                    (lastError == null ? (plugin.Work.Connected ? "." : ": not connected to your friend.") : ": " + lastError),
                    CoopUi.Choice("Keep trying", delegate { giveUpAt = Time.realtimeSinceStartup + 30f; }),
                    CoopUi.Choice("Back to title", delegate { SceneManager.LoadScene("TitleScreen"); }));
            }
            if (now < readyAt || now < nextTry || !plugin.Work.Connected || session.Entering)
            {
                return;
            }
            nextTry = now + 3f;

            // A host with no campaign starts one, and anyone with a current campaign joins it. A
            // guest still without one waits for the next try.
            if (session.IsHost && session.Current == null)
            {
                session.Start();
            }
            else if (session.Current != null)
            {
                session.Join();
            }
        }

        /// <summary>
        /// Back at the title screen: leave the co-op campaign.
        /// </summary>
        internal static void BackAtTitle(CoopPlugin plugin)
        {
            InCoopGame = Pending = false;
            if (stuck != null)
            {
                Object.Destroy(stuck);
            }
            plugin.Campaign.Detached();
        }
    }
}
