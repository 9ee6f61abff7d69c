/*
 * Keeps up to four popups in step with the campaign state each time Tick is called: a partner's
 * request that waits for this player, this player's own request that waits for an answer, the
 * offer to take over hosting, and the host's presented screen for a guest. Each popup has a static
 * field; Tick builds a popup only when the item it shows changes and destroys it once the item is
 * gone. It also toasts campaign and work errors when they change. Blocking reports whether any
 * popup is up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace DressmakerCoop.Plugin {
  /// <summary>
  /// The campaign's decision popups: a partner's request waiting for approval, this player's own
  /// request waiting for an answer, the offer to take over hosting, and the host's presented screen.
  /// Each popup is single-instance; the campaign state decides which ones show.
  /// </summary>
  internal static class CoopPopups {
    static GameObject request, pending, takeover, screen;
    static string requestId, pendingId;
    static string lastCampaignError, lastWorkError;
    /// <summary>
    /// Real-time moment before which a dismissed screen of the same revision is not rebuilt.
    /// </summary>
    static float screenQuietUntil;
    /// <summary>
    /// takeoverDeclined holds "Not now" until the takeover offer goes away; pendingAlone records
    /// which wording the pending popup was built with.
    /// </summary>
    static bool takeoverDeclined, pendingAlone;

    internal static void Tick(CoopPlugin plugin) {
      // Returns before any change, so existing popups stay as they are while the UI is not ready.
      if (!CoopUi.Ready || RuntimeCheck.Enabled) return;
      CampaignSession campaign = plugin.Campaign;
      CampaignState state = campaign.Current;
      bool here = campaign.Active && Framework.SingletonBehaviour<GameManager>.HasInstance;

      // The first queued intent from another player that awaits approval; the host also answers
      // for a player who is not present.
      CampaignIntent wanted = here && state != null ? state.Queue.FirstOrDefault(i =>
        i.Awaiting && i.Player != plugin.Work.PlayerId && (campaign.Present(i.Player) || campaign.IsHost)) : null;
      if (wanted == null) { Destroy(ref request); requestId = null; }
      else if (wanted.Id != requestId) {
        Destroy(ref request);
        // The id is copied to a local so the button callbacks answer this intent even after
        // requestId changes.
        string id = requestId = wanted.Id;
        request = campaign.Present(wanted.Player)
          ? CoopUi.Popup("Your partner wants to " + CampaignSession.Describe(wanted) + ".",
              CoopUi.Choice("Accept", () => campaign.Respond(id, true)),
              CoopUi.Choice("Decline", () => campaign.Respond(id, false)))
          : CoopUi.Popup("Left over from last time: a request to " + CampaignSession.Describe(wanted) + " is still waiting.",
              CoopUi.Choice("Do it", () => campaign.Respond(id, true)),
              CoopUi.Choice("Drop it", () => campaign.Respond(id, false)));
      }

      CampaignIntent waiting = here && state != null ? state.Queue.FirstOrDefault(i =>
        i.Awaiting && i.Player == plugin.Work.PlayerId) : null;
      if (waiting == null) { Destroy(ref pending); pendingId = null; }
      else if (waiting.Id != pendingId || ((pending == null || !pendingAlone) && campaign.PlayerCount < 2)) {
        Destroy(ref pending);
        string id = pendingId = waiting.Id;
        pendingAlone = campaign.PlayerCount < 2;
        pending = pendingAlone
          ? CoopUi.Popup("Your partner left before answering: " + CampaignSession.Describe(waiting) + ".",
              CoopUi.Choice("Do it anyway", () => campaign.Respond(id, true)),
              CoopUi.Choice("Cancel", () => campaign.Respond(id, false)))
          : CoopUi.Popup("Waiting for your partner to approve: " + CampaignSession.Describe(waiting) + ".",
              CoopUi.Choice("Cancel", () => campaign.Respond(id, false)));
      }

      // Shown once per takeover chance: declining sets the flag, and the flag resets only once
      // CanTakeOver turns false.
      if (campaign.CanTakeOver && takeover == null && !takeoverDeclined)
        takeover = CoopUi.Popup("Your friend's game is unreachable. You have your own copy of this shared shop: "
          + "host it, and your friend joins you when they are back.",
          CoopUi.Choice("Host it", plugin.TakeOver), CoopUi.Choice("Not now", () => takeoverDeclined = true));
      if (!campaign.CanTakeOver) { Destroy(ref takeover); takeoverDeclined = false; }

      // Compared with the last seen value, so an error is toasted once when it appears, not on
      // every call; clearing it resets the comparison.
      if (campaign.Error != lastCampaignError) {
        lastCampaignError = campaign.Error;
        if (campaign.Error != null && here) CoopUi.Toast(campaign.Error);
      }
      if (plugin.Work.Error != lastWorkError) {
        lastWorkError = plugin.Work.Error;
        if (plugin.Work.Error != null && here) CoopUi.Toast(plugin.Work.Error);
      }

      // The host's presented screen. Reshown only for a genuinely new screen, and not shortly
      // after this client dismisses one - with latency it could otherwise flash back.
      CampaignPresentation shown = state == null ? null : state.Presentation;
      bool showScreen = here && !campaign.IsHost && shown != null && shown.Active && shown.Modal;
      // Resetting the revision to -1 makes the next screen count as new.
      if (!showScreen) { Destroy(ref screen); screenRevision = -1; return; }
      // After a choice, the same revision may stay in the state until the host processes it; for
      // 1.5 seconds it is not reshown.
      if (screen == null && shown.Revision == screenRevision && Time.realtimeSinceStartup < screenQuietUntil)
        return;                                            // an answer this client already gave is resolving
      if (screen != null && shown.Revision == screenRevision) return;
      Destroy(ref screen);
      screenRevision = shown.Revision;
      // A screen without options gets a single Continue button, sent as control "continue" with
      // index 0; otherwise each option sends its own index.
      var choices = shown.Options.Count == 0
        ? new[] { CoopUi.Choice("Continue", () => { screenQuietUntil = Time.realtimeSinceStartup + 1.5f; CampaignActions.Control(campaign, "continue", 0); }) }
        : shown.Options.Select((label, i) => CoopUi.Choice(CampaignActions.DisplayText(label),
            () => { screenQuietUntil = Time.realtimeSinceStartup + 1.5f; CampaignActions.Control(campaign, "option", i); })).ToArray();
      screen = CoopUi.Popup(CampaignActions.DisplayText(shown.Text), choices);
    }

    internal static bool Blocking => request != null || pending != null || takeover != null || screen != null;

    /// <summary>
    /// The field is cleared even if the object was already destroyed elsewhere, so later null
    /// checks see it as gone.
    /// </summary>
    static void Destroy(ref GameObject popup) {
      if (popup != null) UnityEngine.Object.Destroy(popup);
      popup = null;
    }
    static long screenRevision = -1;
  }
}
