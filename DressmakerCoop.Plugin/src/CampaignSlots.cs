/*
 * Lists, archives and restores the host's campaign save files, and draws their panel with Unity's
 * immediate-mode GUI. Archiving moves the live save to a timestamped name in a "campaigns" folder
 * next to it; loading first checks the chosen file, then archives the live save, moves the chosen
 * file into the live path and asks the server to replace the running campaign. If the server
 * refuses, the file moves are undone. StartOver and Load both go through the same Blocked check
 * and both finish by refreshing the list, so the panel shows what is on disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace DressmakerCoop.Plugin {
  /// <summary>
  /// The host's view of saved campaigns. Archiving moves the live save file into a
  /// "campaigns" folder beside it; loading moves an archived file back into its place.
  /// </summary>
  internal sealed class CampaignSlots {
    private readonly CoopPlugin plugin;
    private readonly CampaignSession campaign;
    /// <summary>
    /// Cached listing of the folder, filled only by Refresh; an empty array rather than null, so
    /// Draw can loop over it before any refresh.
    /// </summary>
    private string[] files = new string[0];
    public bool Open;
    /// <summary>
    /// Last result of StartOver or Load, or of Blocked: null means success or not yet tried.
    /// </summary>
    public string Error;

    public CampaignSlots(CoopPlugin plugin, CampaignSession campaign) {
      this.plugin = plugin;
      this.campaign = campaign;
    }

    private string Folder => Path.Combine(Path.GetDirectoryName(campaign.Store().FilePath), "campaigns");
    public string[] Files => files;

    /// <summary>
    /// Names start with a yyyyMMdd-HHmmss stamp, so an ordinal descending sort puts the newest
    /// archive first for files following that pattern; a missing folder gives an empty list rather
    /// than an exception.
    /// </summary>
    public void Refresh() {
      files = Directory.Exists(Folder)
        ? Directory.GetFiles(Folder, "*.save").OrderByDescending(f => f, StringComparer.Ordinal).ToArray()
        : new string[0];
    }

    /// <summary>
    /// Returns null when switching is allowed, otherwise the message to show; the host and an idle
    /// state are both required.
    /// </summary>
    private string Blocked() {
      SessionHost host = plugin.Server;
      if (!campaign.IsHost || host == null) return "Only the host can switch campaigns";
      if (campaign.Active || !host.CanReplace()) return "Both players must return to their personal shops first";
      return null;
    }

    // Archives the current campaign's save file, if there is one.
    internal string ArchiveActive() => Archive();

    /// <summary>
    /// Writes a copy of a snapshot as a new archive without touching the live save; a tag of
    /// "conflict" makes Describe mark it as a conflicting copy. The campaign Id needs at least
    /// eight characters for Substring.
    /// </summary>
    internal string Keep(Snapshot copy, string tag) {
      CampaignState c = copy.Campaign;
      string file = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
        + "_" + c.Completed + "c_" + c.Id.Substring(0, 8) + "-" + tag + ".save";
      Directory.CreateDirectory(Folder);
      string path = Path.Combine(Folder, file);
      new CampaignStore(path).Save(copy);
      return path;
    }

    /// <summary>
    /// Returns null when there is no live save to move, otherwise the archive path.
    /// </summary>
    private string Archive() {
      CampaignStore store = campaign.Store();
      if (!File.Exists(store.FilePath)) return null;
      // Pending checkpoint edits are flushed first, so the archive holds the latest state.
      if (plugin.Server != null) plugin.Server.FlushCheckpoint();
      // Load may return no snapshot, or one with no campaign; the name then reads "0c_empty".
      CampaignState live = store.Load()?.Campaign;
      string file = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
        + "_" + (live?.Completed ?? 0) + "c_" + (live != null ? live.Id.Substring(0, 8) : "empty") + ".save";
      Directory.CreateDirectory(Folder);
      string path = Path.Combine(Folder, file);
      File.Move(store.FilePath, path);
      // Removes the backup of the moved save, leaving neither the save nor its backup at the live
      // path.
      if (File.Exists(store.FilePath + ".bak")) File.Delete(store.FilePath + ".bak");
      return path;
    }

    public string StartOver() {
      Error = Blocked();
      if (Error != null) return Error;
      try {
        string archived = Archive();
        Error = plugin.Server.Replace(null);
        // An archived file exists only if Archive ran to completion, so a null path means there is
        // nothing to restore.
        if (Error != null && archived != null)
          File.Move(archived, campaign.Store().FilePath);     // the fresh start refused: put it back
      } catch (Exception e) {
        Error = "Could not archive the campaign: " + e.Message;
      }
      Refresh();
      return Error;
    }

    public string Load(string file) {
      Error = Blocked();
      if (Error != null) return Error;
      CampaignStore store = campaign.Store();
      string archived = null;
      try {
        // The chosen file is read before anything moves, so an unreadable or empty archive leaves
        // the live save in place.
        Snapshot chosen = new CampaignStore(file).Load();
        if (chosen == null || chosen.Campaign == null) return Error = "That file holds no campaign";
        archived = Archive();
        File.Move(file, store.FilePath);
        Error = plugin.Server.Replace(store.Load());
        if (Error != null) {                                  // the switch was refused: undo both moves
          // Reverse order of the forward moves: the chosen file leaves the live path first, which
          // frees it for the archived save.
          File.Move(store.FilePath, file);
          if (archived != null) File.Move(archived, store.FilePath);
        }
      } catch (Exception e) {
        Error = "Could not load the campaign: " + e.Message;
      }
      Refresh();
      return Error;
    }

    /// <summary>
    /// Turns a name like stamp_5c_prefix-conflict into "stamp · 5 commissions (conflicting copy)";
    /// any name without three underscore parts or a parsable stamp is shown as the plain file name.
    /// </summary>
    internal static string Describe(string file) {    // a campaign's id is never shown here
      string[] parts = Path.GetFileNameWithoutExtension(file).Split('_');
      DateTime stamp;
      if (parts.Length == 3 && DateTime.TryParseExact(parts[0], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
        DateTimeStyles.None, out stamp))
        return stamp.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " · "
          + parts[1].TrimEnd('c') + " commissions"
          + (parts[2].EndsWith("-conflict", StringComparison.Ordinal) ? " (conflicting copy)" : "");
      return Path.GetFileName(file);
    }

    public void Draw() {
      if (GUILayout.Button(Open ? "Hide saved campaigns" : "Saved campaigns")) {
        Open = !Open;
        // Opening rescans the folder and clears an old error; each button returns true only on the
        // frame it is clicked.
        if (Open) { Refresh(); Error = null; }
      }
      if (!Open) return;
      if (Error != null) GUILayout.Label(Error, new GUIStyle(GUI.skin.label) { wordWrap = true });
      if (campaign.Current != null && GUILayout.Button("Archive this campaign and start a new one"))
        StartOver();
      if (files.Length == 0) GUILayout.Label("No archived campaigns yet.");
      foreach (string file in files) {
        GUILayout.BeginHorizontal();
        GUILayout.Label(Describe(file));
        if (GUILayout.Button("Load", GUILayout.Width(60))) Load(file);
        GUILayout.EndHorizontal();
      }
      GUILayout.Label("Starting over or loading archives the current campaign first. Both players must be outside the shared shop.",
        new GUIStyle(GUI.skin.label) { wordWrap = true });
    }
  }
}
