/*
 * Captures the UI for inspection when an environment variable names an output folder. After each
 * scene load, it waits three seconds, then writes a text tree of every root canvas and a
 * screenshot. The files carry a running number and the scene name. Tick must be called every frame
 * to perform a due dump, and DumpNow brings the next dump forward. Flow and Tour are coroutines
 * that script a two-process co-op session or a tour of the co-op popups. They request dumps at set
 * points and write status files to the same folder.
 */
using System;
using System.Linq;
using System.Collections;
using System.IO;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
namespace DressmakerCoop.Plugin;

/// <summary>Debug aid: when DRESSMAKER_COOP_UI_PROBE names a folder, dump the scene hierarchy whenever a scene loads
/// so the menus can be inspected with a screenshot. Inert in normal play.</summary>
internal static class UiProbe
{
    /// <summary>
    /// A value of -1 means no dump is scheduled; otherwise it is the real time at which Tick writes
    /// the next dump.
    /// </summary>
    private static float dumpAt = -1;
    /// <summary>
    /// Prefixing the running count keeps repeated scenes from overwriting each other, e.g.
    /// "3-TitleScreen.txt".
    /// </summary>
    private static int count;

    private static string Folder => Environment.GetEnvironmentVariable("DRESSMAKER_COOP_UI_PROBE");

    internal static void Install()
    {
        if (string.IsNullOrEmpty(Folder)) return;
        // Each load moves the due time to three seconds after that load, so loads in quick
        // succession produce one dump.
        SceneManager.sceneLoaded += (scene, mode) => dumpAt = Time.realtimeSinceStartup + 3;
    }

    internal static void Tick()
    {
        if (dumpAt < 0 || Time.realtimeSinceStartup < dumpAt) return;
        dumpAt = -1;
        Directory.CreateDirectory(Folder);
        string name = (++count) + "-" + SceneManager.GetActiveScene().name;
        var text = new StringBuilder();
        // FindObjectsOfTypeAll also returns assets and inactive objects; only root canvases
        // belonging to a valid scene are kept.
        foreach (var canvas in Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.isRootCanvas && c.gameObject.scene.IsValid()))
            Write(text, canvas.transform, 0);
        File.WriteAllText(Path.Combine(Folder, name + ".txt"), text.ToString());
        ScreenCapture.CaptureScreenshot(Path.Combine(Folder, name + ".png"));
    }

    /// <summary>Request an immediate dump (harness use).</summary>
    internal static void DumpNow() => dumpAt = Time.realtimeSinceStartup;

    /// <summary>True once the inspection harness is driving the client.</summary>
    internal static bool Active => !string.IsNullOrEmpty(Folder);

    /// <summary>Inspection harness for real two-process play: open the menu, connect using the same paths the mod
    /// itself uses, make the player-side pick, wait for the shop both processes entered, then continue the chain.</summary>
    internal static IEnumerator Flow(CoopPlugin plugin, string role)
    {
        yield return new WaitForSecondsRealtime(4);
        CoopScreen.Open(plugin);
        yield return new WaitForSecondsRealtime(3);
        File.WriteAllText(Path.Combine(Folder, role + "-idle.txt"),
            "running=" + plugin.SessionRunning + " active=" + plugin.Campaign.Active + " title=" + (UnityEngine.Object.FindObjectOfType<TitleScreen>() != null));
        DumpNow();
        // Both roles share this 60-second deadline, though only the host waits on it.
        float until = Time.realtimeSinceStartup + 60;
        if (role == "host")
        {
            // The host passes no address or name; the guest uses the plugin's configured address,
            // key and player name, then tells the co-op screen to expect the join.
            plugin.ConnectDirect(true, null, plugin.DirectKey, null);
        }
        else
        {
            plugin.ConnectDirect(false, plugin.DirectAddress, plugin.DirectKey, plugin.PlayerName);
            CoopScreen.ExpectJoinForProbe();
        }
        if (role == "host")
        {
            while (!plugin.Work.Connected && Time.realtimeSinceStartup < until) yield return null;
            yield return new WaitForSecondsRealtime(2);
            DumpNow();
            yield return new WaitForSecondsRealtime(1.5f);
            CoopScreen.CloseForProbe();
            CoopLaunch.Go(plugin);
        }
        // The deadline is reset to 90 seconds for both roles while waiting for the campaign to
        // become active, and the status is written even on timeout.
        until = Time.realtimeSinceStartup + 90;
        while (!plugin.Campaign.Active && Time.realtimeSinceStartup < until) yield return null;
        yield return new WaitForSecondsRealtime(3);
        File.WriteAllText(Path.Combine(Folder, role + "-flow.txt"),
            "active=" + plugin.Campaign.Active + " scene=" + (Framework.SingletonBehaviour<GameManager>.HasInstance
                ? Framework.SingletonBehaviour<GameManager>.Instance.CurrentScene.ToString() : "-")
            + " personalSlot=" + AccessTools.Field(typeof(PlayerProgress), "CurrentSlot").GetValue(null)
            + " error=" + plugin.Campaign.Error + " status=" + plugin.Status);
        DumpNow();
        if (role == "host")
        {
            // Leaving the shop (title screen) must not strand the campaign - re-entering resumes it.
            yield return new WaitForSecondsRealtime(3);
            SceneManager.LoadScene("TitleScreen");
            until = Time.realtimeSinceStartup + 30;
            while (UnityEngine.Object.FindObjectOfType<TitleScreen>() == null && Time.realtimeSinceStartup < until) yield return null;
            yield return new WaitForSecondsRealtime(3);
            // Recorded before relaunching, so the file shows both that the campaign ended at the
            // title screen and whether it became active again.
            bool leftShop = !plugin.Campaign.Active;   // the shop component is gone at the title screen
            CoopLaunch.Go(plugin);
            until = Time.realtimeSinceStartup + 60;
            while (!plugin.Campaign.Active && Time.realtimeSinceStartup < until) yield return null;
            File.WriteAllText(Path.Combine(Folder, role + "-reentry.txt"),
                "leftShop=" + leftShop + " activeAgain=" + plugin.Campaign.Active + " error=" + plugin.Campaign.Error);
        }
    }

    /// <summary>Walk through every co-op state - no live session needed for these, they're popups.</summary>
    internal static IEnumerator Tour(CoopPlugin plugin)
    {
        // Each step waits a moment and then dumps, so each capture shows a settled screen; the
        // final dump shows the popup and toast together.
        yield return new WaitForSecondsRealtime(4);
        CoopScreen.Open(plugin);
        yield return new WaitForSecondsRealtime(1.5f);
        DumpNow();
        yield return new WaitForSecondsRealtime(1);
        CoopScreen.ShowJoinForProbe(plugin);
        yield return new WaitForSecondsRealtime(1.5f);
        DumpNow();
        yield return new WaitForSecondsRealtime(2);
        CoopScreen.CloseForProbe();
        CoopUi.Popup("Your partner wants to finish the dress.", new[]
        {
            CoopUi.Choice("Accept", null),
            CoopUi.Choice("Decline", null)
        });
        CoopUi.Toast("Your partner is working on that piece");
        yield return new WaitForSecondsRealtime(1);
        DumpNow();
    }

    private static void Write(StringBuilder text, Transform t, int depth)
    {
        var rect = t as RectTransform;
        // Each level indents two spaces, e.g. depth 2 gives four, and "(off) " marks objects that
        // are inactive themselves, regardless of their parents.
        text.Append(' ', depth * 2).Append(t.gameObject.activeSelf ? "" : "(off) ").Append(t.name);
        if (rect != null) text.AppendFormat(" [{0:0}x{1:0} at {2:0},{3:0} anchors {4:0.##},{5:0.##}-{6:0.##},{7:0.##}]",
            rect.rect.width, rect.rect.height, rect.anchoredPosition.x, rect.anchoredPosition.y,
            rect.anchorMin.x, rect.anchorMin.y, rect.anchorMax.x, rect.anchorMax.y);
        foreach (var c in t.GetComponents<Component>())
        {
            // Missing components come back as null and are skipped, and the Transform is skipped
            // because the rectangle is already printed.
            if (c == null || c is Transform) continue;
            text.Append(" <").Append(c.GetType().Name);
            if (c is Image img && img.sprite != null) text.Append(" sprite=").Append(img.sprite.name).Append(" type=").Append(img.type);
            // Newlines in the text are escaped and the text is cut to at most 60 characters.
            if (c is TMP_Text tmp) text.Append(" font=").Append(tmp.font == null ? "-" : tmp.font.name)
                .Append(" size=").Append(tmp.fontSize).Append(" text=\"")
                .Append((tmp.text ?? "").Replace("\n", "\\n").Substring(0, Math.Min(60, (tmp.text ?? "").Length))).Append('"');
            // Only the first persistent listener's method name is shown; listeners added at
            // runtime are not counted.
            if (c is Button btn) text.Append(" calls=").Append(btn.onClick.GetPersistentEventCount() > 0 ? btn.onClick.GetPersistentMethodName(0) : "-");
            if (c is Canvas canvas) text.Append(" mode=").Append(canvas.renderMode).Append(" order=").Append(canvas.sortingOrder);
            if (c is CanvasScaler scaler) text.Append(" ref=").Append(scaler.referenceResolution);
            text.Append('>');
        }
        text.AppendLine();
        // Children are walked in order whether or not they are active, so hidden menus still
        // appear in the dump.
        for (int i = 0; i < t.childCount; i++) Write(text, t.GetChild(i), depth + 1);
    }
}
