using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace DressmakerCoop.Plugin
{
    /// <summary>
    /// Swaps the player's own profile and dress for the shared ones, and back. The personal
    /// PlayerProgress object and DressState are kept aside untouched, so leaving restores them
    /// exactly; saves of the personal profile are held off by the hooks while Active.
    /// </summary>
    internal sealed class SharedWorkspace
    {
        private PlayerProgress personal;
        private DressState personalDress;

        public bool Active { get; private set; }
        public bool Busy { get; private set; }
        public bool Navigating { get; private set; }
        public bool CanEdit { get; set; }

        /// <summary>
        /// A shared dress outside a campaign, worked on with an isolated profile.
        /// </summary>
        public IEnumerator Enter(string payload)
        {
            return Install(new PlayerProgress(), DressCodec.Restore(payload));
        }

        /// <summary>
        /// The given campaign profile itself becomes PlayerProgress.Current, with its quest dress.
        /// </summary>
        public IEnumerator EnterCampaign(PlayerProgress progress)
        {
            return Install(progress, progress.currentQuestState == null ? null : progress.currentQuestState.dress);
        }

        public IEnumerator ReplaceCampaign(PlayerProgress progress)
        {
            return EnterCampaign(progress);
        }

        public IEnumerator Leave()
        {
            Busy = true;
            PlayerProgress.Current = personal;
            IEnumerator build = Rebuild(personalDress);
            while (build.MoveNext()) yield return build.Current;
            Detach();
        }

        /// <summary>
        /// Puts the personal profile and dress back after a failed step.
        /// </summary>
        public void EmergencyRestore()
        {
            Busy = false;
            if (!Active) return;
            DressState dress = personalDress;
            Detach();
            if (GameManager.HasInstance) GameManager.Instance.StartCoroutine(Rebuild(dress));
        }

        /// <summary>
        /// Drops the shared state without touching scene objects.
        /// </summary>
        public void Detach()
        {
            if (Active) PlayerProgress.Current = personal;
            Active = false;
            Busy = false;
            personal = null;
            personalDress = null;
        }

        /// <summary>
        /// Walks to a scene, as the player would, even while shared input is held.
        /// </summary>
        public void Navigate(GameManager.Scene scene)
        {
            Navigating = true;
            try { GameManager.Instance.SetScene(scene, false); }
            finally { Navigating = false; }
        }

        /// <summary>
        /// Sidebar icons dragged off the old dress's buttons go before the buttons do.
        /// </summary>
        public static void PrepareDressRemoval()
        {
            Dress old = GameManager.Instance.activeDress;
            if (old == null) return;
            FieldInfo parent = AccessTools.Field(typeof(InventoryButtonIcon), "parent");
            foreach (InventoryButtonIcon icon in Resources.FindObjectsOfTypeAll<InventoryButtonIcon>())
            {
                Transform button = (Transform)parent.GetValue(icon);
                if (button != null && old.PanelPieces.Exists(p => p.InventoryButton != null && button.IsChildOf(p.InventoryButton.transform)))
                    icon.gameObject.SetActive(false);
            }
        }

        private IEnumerator Install(PlayerProgress progress, DressState dress)
        {
            Busy = true;
            if (!Active)
            {
                personal = PlayerProgress.Current;
                Dress own = GameManager.Instance.activeDress;
                personalDress = own == null ? null : own.state;
            }
            PlayerProgress.Current = progress;
            Active = true;
            IEnumerator build = Rebuild(dress);
            while (build.MoveNext()) yield return build.Current;
            Busy = false;
        }

        private static IEnumerator Rebuild(DressState state)
        {
            if (!GameManager.HasInstance) yield break;
            GameManager.Instance.ClearDress();
            if (state == null) yield break;
            IEnumerator build = Build(state);
            while (build.MoveNext()) yield return build.Current;
        }

        /// <summary>
        /// Builds the active dress from a state, as a customer visit does.
        /// </summary>
        private static IEnumerator Build(DressState state)
        {
            GameManager manager = GameManager.Instance;
            Dress dress = Object.Instantiate(manager.dressPrefab);
            manager.activeDress = dress;
            dress.Initialize(state, false, null);
            IEnumerator load = dress.LoadDresStateAsync();
            while (load.MoveNext()) yield return load.Current;
        }
    }
}
