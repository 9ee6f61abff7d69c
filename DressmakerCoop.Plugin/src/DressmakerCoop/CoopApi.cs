/*
 * Gives other mods read access to the running campaign and lets them set, remove and credit links
 * through the campaign session's messages. The read-only members return defaults outside a
 * campaign: null, an empty array or 0. The link calls report back through a callback: null for
 * success, otherwise an error string.
 */
using System;
using System.Linq;

namespace DressmakerCoop {
  /// <summary>
  /// The public surface other mods use to cooperate without a project reference.
  /// </summary>
  public static class CoopApi {
    public const int Version = 1;

    /// <summary>
    /// Null until the plugin instance exists, so every member below checks it through InCampaign.
    /// </summary>
    static Plugin.CampaignSession Session =>
      Plugin.CoopPlugin.Instance == null ? null : Plugin.CoopPlugin.Instance.Campaign;

    /// <summary>A campaign is loaded and being played.</summary>
    public static bool InCampaign { get { var s = Session; return s != null && s.Active && s.Current != null; } }

    /// <summary>
    /// Can be true without a campaign, through the launch state or an active work profile.
    /// </summary>
    public static bool InCoopGame
      => InCampaign || Plugin.CoopLaunch.InCoopGame
      || (Plugin.CoopPlugin.Instance != null && Plugin.CoopPlugin.Instance.Work.Profile.Active);

    public static string CampaignId => InCampaign ? Session.Current.Id : null;
    public static string[] LinkIds => InCampaign && Session.Current.Links != null
      ? Session.Current.Links.Select(l => l.Id).ToArray() : new string[0];
    public static int FinishedDresses => InCampaign ? Session.Current.Finished : 0;
    public static int Gold => InCampaign ? Session.Current.Gold : 0;

    public static string LinkCode(string id) {
      if (!InCampaign || Session.Current.Links == null) return null;
      var l = Session.Current.Links.FirstOrDefault(x => x.Id == id);
      return l == null ? null : l.Code;
    }
    /// <summary>
    /// Returns 0 both for an unknown id and when there are no links.
    /// </summary>
    public static long LinkCredited(string id) {
      if (!InCampaign || Session.Current.Links == null) return 0;
      var l = Session.Current.Links.FirstOrDefault(x => x.Id == id);
      return l == null ? 0 : l.Credited;
    }

    /// <summary>
    /// The code travels in the message's Asset field and alreadySent in its Total field.
    /// </summary>
    public static void SetLink(string id, string code, long alreadySent, Action<string> done)
      => Send(new Message { Kind = "campaign_link", Action = "set", Target = id, Asset = code, Total = alreadySent }, done);
    public static void RemoveLink(string id, Action<string> done)
      => Send(new Message { Kind = "campaign_link", Action = "remove", Target = id }, done);
    public static void Credit(string id, long total, Action<string> done)
      => Send(new Message { Kind = "campaign_link", Action = "credit", Target = id, Total = total }, done);

    /// <summary>
    /// Without a campaign the callback runs at once with "not_in_campaign" and nothing is sent; a
    /// null callback is allowed.
    /// </summary>
    static void Send(Message message, Action<string> done) {
      var s = Session;
      if (s == null || !InCampaign) { if (done != null) done("not_in_campaign"); return; }
      s.Send(message, reply => { if (done != null) done(reply.Ok ? null : reply.Error); }, -1);
    }
  }
}
