// Stand-in for the engine's player loop and its globals (Application, Time, Debug, Screen, Cursor), plus EnginePlayer:
// the stand-in-only host API through which the Launcher and the tests drive frames, scenes and input.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine {
	public static class EnginePlayer {
		public static string DataRoot { get; set; }
		public static Action<string> SceneBuilder { get; set; }

		// One frame: Awake/Start not yet run, Update, coroutines, LateUpdate, the OnGUI passes, then pending Destroys.
		public static void Frame() {
			Time.NextFrame();
			InputSystem.InputSystem.NextFrame();
			foreach (var b in MonoBehaviour.all.ToList()) b.Sync();
			foreach (var b in MonoBehaviour.all.ToList())
				if (b.Ticking && !b.started) { b.started = true; b.Send("Start"); }
			// Update and LateUpdate run here, but no FixedUpdate is ever sent, unlike Unity's
			// player loop, which runs FixedUpdate at the fixed timestep before Update.
			foreach (var b in MonoBehaviour.all.ToList()) if (b.Ticking && b.started) b.Send("Update");
			Coroutine.StepAll();
			foreach (var b in MonoBehaviour.all.ToList()) if (b.Ticking && b.started) b.Send("LateUpdate");
			GUI.RunPasses(MonoBehaviour.all.Where(b => Messages.Find(b.GetType(), "OnGUI") != null).ToList());
			Object.RunPendingDestroys();
		}

		// A GameObject that is an asset (a prefab): in no scene, gets no messages, survives scene loads; Instantiate copies it into the active scene.
		public static GameObject Prefab(string name, params Type[] components) => new GameObject(name, 0, components);

		internal static IEnumerable<GameObject> Hierarchy() {
			foreach (var root in GameObject.roots.Where(g => g.sceneHandle != 0).ToList())
				foreach (var t in root.GetComponentsInChildren<Transform>(false)) yield return t.gameObject;
		}
		static readonly Regex Tags = new Regex("<[^>]*>");
		internal static string Plain(string text) => Tags.Replace(text ?? "", "").Trim();
		static string Label(Component c) {
			var tmp = c.GetComponentInChildren<TMP_Text>();
			return tmp != null ? Plain(tmp.text) : Plain(c.GetComponentInChildren<Text>()?.text);
		}

		public static bool Click(string text) {
			var button = Hierarchy().SelectMany(g => g.GetComponents<Button>())
				.LastOrDefault(b => b.isActiveAndEnabled && b.IsInteractable() && Label(b) == text);
			if (button != null) {
				if (Mouse.current == null) InputSystem.InputSystem.AddDevice<Mouse>();
				Mouse.current.Click();
				try { button.onClick.Invoke(); } catch (Exception e) { Debug.LogException(e); }
				return true;
			}
			GUI.pendingClick = text;
			return false;
		}

		public static bool Field(int n, string text) {
			var fields = Hierarchy().SelectMany(g => g.GetComponents<TMP_InputField>()).Where(f => f.isActiveAndEnabled).ToList();
			if (n <= fields.Count) { fields[n - 1].text = text; return true; }
			GUI.pendingField = (n - fields.Count, text);
			return false;
		}

		public static void Key(string name) {
			if (Keyboard.current == null) InputSystem.InputSystem.AddDevice<Keyboard>();
			Keyboard.current.Hold(name);
		}

		public static void Focus(bool focused) {
			Application.isFocused = focused;
			foreach (var b in MonoBehaviour.all.ToList()) if (b.Running) b.Send("OnApplicationFocus", focused);
		}

		public static string Describe() {
			var text = new StringBuilder();
			int fields = 0;
			foreach (var go in Hierarchy()) {
				foreach (var c in go.GetComponents<Component>()) {
					if (c is Behaviour b && !b.enabled) continue;
					if (c is Button button) text.Append(button.IsInteractable() ? "button: " : "button (disabled): ").AppendLine(Label(button));
					else if (c is TMP_InputField field) text.Append("field ").Append(++fields).Append(": ").AppendLine(field.text);
					else if ((c is TMP_Text || c is Text) && go.GetComponentInParent<Button>() == null && go.GetComponentInParent<TMP_InputField>() == null) {
						string s = Plain(c is TMP_Text t ? t.text : ((Text)c).text);
						if (s.Length > 0) text.Append("text: ").AppendLine(s);
					}
				}
			}
			foreach (var (kind, item) in GUI.drawn)
				text.Append(kind == "field" ? "field " + ++fields : kind).Append(": ").AppendLine(item);
			return text.ToString();
		}
	}

	public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

	public class Application {
		public delegate void LogCallback(string condition, string stackTrace, LogType type);
		public static event LogCallback logMessageReceived;
		public static bool isFocused { get; internal set; } = true;
		/// <summary>
		/// Returns whatever the host stored in EnginePlayer.DataRoot (null until set), unlike
		/// Unity, which gives a per-platform folder for the application.
		/// </summary>
		public static string persistentDataPath => EnginePlayer.DataRoot;
		public static void Quit() => Quit(0);
		/// <summary>
		/// Ends the process at once through Environment.Exit without sending OnApplicationQuit,
		/// unlike Unity, which quits after the current frame and sends OnApplicationQuit first.
		/// </summary>
		public static void Quit(int exitCode) => Environment.Exit(exitCode);
		internal static void Deliver(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
	}

	public class Debug {
		public static void Log(object message) => Application.Deliver(message?.ToString() ?? "Null", "", LogType.Log);
		public static void LogWarning(object message) => Application.Deliver(message?.ToString() ?? "Null", "", LogType.Warning);
		public static void LogError(object message) => Application.Deliver(message?.ToString() ?? "Null", "", LogType.Error);
		public static void LogException(Exception exception) =>
			Application.Deliver(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
	}

	public class Time {
		static readonly Stopwatch clock = Stopwatch.StartNew();
		public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
		public static float unscaledTime { get; private set; }
		public static float unscaledDeltaTime { get; private set; }
		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float timeScale { get; set; } = 1f;
		public static int frameCount { get; private set; }

		internal static void NextFrame() {
			float now = realtimeSinceStartup;
			unscaledDeltaTime = now - unscaledTime;
			unscaledTime = now;
			deltaTime = Math.Min(unscaledDeltaTime, 1f / 3f) * timeScale;
			time += deltaTime;
			frameCount++;
		}
	}

	public sealed class Screen {
		/// <summary>
		/// Fixed at 1920 by 1080, unlike Unity, where width and height follow the actual window or
		/// display; Camera and RectTransform sizes here rest on these values.
		/// </summary>
		public static int width => 1920;
		public static int height => 1080;
	}

	public class Cursor {
		public static bool visible { get; set; } = true;
	}
}
