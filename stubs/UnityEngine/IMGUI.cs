// Stand-in for the engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event...): nothing is drawn; each
// Repaint pass records what was drawn (for EnginePlayer.Describe), and a click or field text that EnginePlayer
// delivered comes back from the matching control once, in an input pass between Layout and Repaint.
using System;
using System.Collections.Generic;

namespace UnityEngine {
	public enum EventType { MouseUp = 1, Repaint = 7, Layout = 8 }

	public sealed class Event {
		public static Event current { get; set; }
		public EventType type { get; set; }
	}

	public class GUIContent {
		public string text;
		public GUIContent(string text) { this.text = text; }
	}

	public sealed class GUIStyleState {
		public Color textColor { get; set; }
	}

	public sealed class GUIStyle {
		public GUIStyle() { }
		public GUIStyle(GUIStyle other) {
			fontSize = other.fontSize; richText = other.richText; wordWrap = other.wordWrap;
			normal = new GUIStyleState { textColor = other.normal.textColor };
		}
		public int fontSize { get; set; }
		public bool richText { get; set; }
		public bool wordWrap { get; set; }
		public GUIStyleState normal { get; set; } = new GUIStyleState { textColor = Color.white };
		// A rough text measure: an average glyph is half the font size wide, a line 1.3 times its size high.
		public float CalcHeight(GUIContent content, float width) {
			float size = fontSize > 0 ? fontSize : 13f;
			int length = EnginePlayer.Plain(content.text).Length;
			int lines = wordWrap && width > 0 ? Math.Max(1, (int)Math.Ceiling(length * size * 0.5f / width)) : 1;
			return lines * size * 1.3f;
		}
	}

	public sealed class GUISkin : ScriptableObject {
		public GUIStyle box { get; set; } = new GUIStyle();
		public GUIStyle button { get; set; } = new GUIStyle();
		public GUIStyle label { get; set; } = new GUIStyle();
	}

	public sealed class GUILayoutOption {
		internal GUILayoutOption() { }
	}

	public class GUIUtility {
		/// <summary>
		/// Kept in memory only, unlike Unity, which reads and writes the system clipboard.
		/// </summary>
		public static string systemCopyBuffer { get; set; } = "";
	}

	public class GUI {
		public delegate void WindowFunction(int id);
		internal static string pendingClick;
		internal static (int n, string text)? pendingField;
		internal static List<(string kind, string text)> drawn = new List<(string, string)>();
		static List<(string kind, string text)> drawing;
		static int fieldCount;

		public static bool enabled { get; set; } = true;
		public static Color color { get; set; } = Color.white;
		public static int depth { get; set; }
		public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
		public static GUISkin skin { get; set; } = new GUISkin();

		internal static void RunPasses(List<MonoBehaviour> painters) {
			var passes = new List<EventType> { EventType.Layout };
			if (pendingClick != null || pendingField != null) passes.Add(EventType.MouseUp);
			passes.Add(EventType.Repaint);
			foreach (var type in passes) {
				drawing = type == EventType.Repaint ? new List<(string, string)>() : null;
				fieldCount = 0;
				foreach (var b in painters) {
					if (!b.Ticking) continue;
					Event.current = new Event { type = type };
					enabled = true; color = Color.white; matrix = Matrix4x4.identity;
					GUILayoutUtility.Reset();
					b.Send("OnGUI");
				}
				Event.current = null;
			}
			drawn = drawing;
			drawing = null;
			pendingClick = null;
			pendingField = null;
		}

		internal static void Record(string kind, string text) {
			drawing?.Add((kind == "button" && !enabled ? "button (disabled)" : kind, EnginePlayer.Plain(text)));
		}
		internal static bool Clicked(string kind, string text) {
			Record(kind, text);
			if (pendingClick == null || !enabled || Event.current?.type != EventType.MouseUp || EnginePlayer.Plain(text) != pendingClick) return false;
			pendingClick = null;
			return true;
		}
		internal static string Typed(string text, int maxLength) {
			fieldCount++;
			if (Event.current?.type == EventType.MouseUp && enabled && pendingField is var (n, typed) && n == fieldCount) {
				pendingField = null;
				text = maxLength > 0 && typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
			}
			drawing?.Add(("field", text));
			return text;
		}

		public static void Box(Rect position, string text) => Record("box", text);
		public static bool Button(Rect position, string text) => Clicked("button", text);
		public static void Label(Rect position, string text, GUIStyle style) => Record("label", text);
		public static void DrawTexture(Rect position, Texture image) { }
		public static void DragWindow() { }
	}

	public class GUILayout {
		/// <summary>
		/// The size given is discarded, as are all the options below; every layout control still
		/// takes one 22-high row in GUILayoutUtility, unlike Unity, which sizes controls by these
		/// options.
		/// </summary>
		public static GUILayoutOption Width(float width) => new GUILayoutOption();
		public static GUILayoutOption Height(float height) => new GUILayoutOption();
		public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption();
		public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();

		public static void BeginArea(Rect screenRect) => GUILayoutUtility.Begin(screenRect, false);
		public static void BeginArea(Rect screenRect, GUIStyle style) => GUILayoutUtility.Begin(screenRect, false);
		public static void EndArea() => GUILayoutUtility.End();
		public static void BeginHorizontal(params GUILayoutOption[] options) => GUILayoutUtility.Begin(null, true);
		public static void EndHorizontal() => GUILayoutUtility.End();
		public static void BeginVertical(params GUILayoutOption[] options) => GUILayoutUtility.Begin(null, false);
		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => GUILayoutUtility.Begin(null, false);
		public static void EndVertical() => GUILayoutUtility.End();
		/// <summary>
		/// Returns the position passed in, unlike Unity, which returns it moved by scrolling;
		/// nothing here scrolls.
		/// </summary>
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) {
			GUILayoutUtility.Begin(null, false);
			return scrollPosition;
		}
		public static void EndScrollView() => GUILayoutUtility.End();

		public static void Label(string text, params GUILayoutOption[] options) { GUILayoutUtility.Add(); GUI.Record("label", text); }
		public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text, options);
		public static bool Button(string text, params GUILayoutOption[] options) { GUILayoutUtility.Add(); return GUI.Clicked("button", text); }
		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(text, options);
		public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) {
			GUILayoutUtility.Add();
			return GUI.Clicked("toggle " + (value ? "[x]" : "[ ]"), text) ? !value : value;
		}
		public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { GUILayoutUtility.Add(); return GUI.Typed(text, maxLength); }
		public static string PasswordField(string password, char maskChar, int maxLength, params GUILayoutOption[] options) {
			GUILayoutUtility.Add();
			// maskChar is ignored and the real text is recorded as a field for
			// EnginePlayer.Describe, unlike Unity, which draws the mask character in place of each
			// letter.
			return GUI.Typed(password, maxLength);
		}
		/// <summary>
		/// Runs func at once and returns screenRect unchanged, unlike Unity, which returns a rect
		/// fitted to the window's contents and moved by dragging.
		/// </summary>
		public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options) {
			GUI.Record("window", text);
			GUILayoutUtility.Begin(screenRect, false);
			func(id);
			GUILayoutUtility.End();
			return screenRect;
		}
	}

	// Just enough layout for GetLastRect: controls stack in rows of a fixed height, a group spans its rows.
	public class GUILayoutUtility {
		const float Row = 22f;
		sealed class Group { public Rect rect; public bool horizontal; }
		static readonly Stack<Group> groups = new Stack<Group>();
		static Rect last;

		internal static void Reset() { groups.Clear(); last = default; }
		internal static void Begin(Rect? area, bool horizontal) {
			Rect r = area ?? Next(0f);
			groups.Push(new Group { rect = new Rect(area.HasValue ? 0f : r.x, area.HasValue ? 0f : r.y, r.width, 0f), horizontal = horizontal });
		}
		internal static void End() {
			if (groups.Count == 0) return;
			last = groups.Pop().rect;
			if (groups.Count > 0) Grow(last.height);
		}
		internal static void Add() { last = Next(Row); Grow(Row); }
		static Rect Next(float height) {
			if (groups.Count == 0) return new Rect(0f, 0f, Screen.width, height);
			Rect g = groups.Peek().rect;
			return new Rect(g.x, g.y + (groups.Peek().horizontal ? 0f : g.height), g.width, height);
		}
		static void Grow(float height) {
			if (groups.Count == 0) return;
			var g = groups.Peek();
			g.rect = new Rect(g.rect.x, g.rect.y, g.rect.width, g.horizontal ? Math.Max(g.rect.height, height) : g.rect.height + height);
		}
		public static Rect GetLastRect() => last;
	}
}
