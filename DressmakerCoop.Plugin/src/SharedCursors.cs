/*
 * Shares pointers between the two players each frame. Tick builds the local sample, with the
 * position normalized to the window and, in the cutting room, also a world point on the fabric
 * plane. Tick then decides from the partner sample last stored by Observe whether the partner's
 * pointer is shown. Draw paints both pointers from that result, so Tick must run before Draw in a
 * frame. While the drawn pointer is shown, the system cursor is hidden, and the cursor is restored
 * when focus is lost or on Dispose.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace DressmakerCoop.Plugin {
	// Draws each player's pointer and shares the local one with the partner.
	internal sealed class SharedCursors {
		readonly CoopPlugin plugin;
		/// <summary>
		/// Replaced as a whole object on each Tick rather than changed in place; volatile makes any
		/// thread reading Outgoing see the latest one.
		/// </summary>
		volatile CursorPresence outgoing = new CursorPresence { Screen = "" };
		Player partner;
		string self, host;
		string lastScreen;
		/// <summary>
		/// tick numbers outgoing samples; receivedTick is the partner tick last seen, and -1 means
		/// none.
		/// </summary>
		long tick, receivedTick = -1;
		/// <summary>
		/// Real time when a partner sample with a new tick arrived; it is used for the two-second
		/// freshness check.
		/// </summary>
		float receivedAt;
		internal bool PartnerVisible { get; private set; }
		Vector2 displayed;
		Texture2D cyan, pink;
		/// <summary>
		/// replaced records that the system cursor was hidden, and originalVisible records what to
		/// restore.
		/// </summary>
		bool replaced, originalVisible, focused = true;
		// Test seams: a test may simulate a pointer or a screen.
		internal Vector2? TestPoint;
		internal string TestScreen;
		/// <summary>
		/// Screen pixels with Y growing upward.
		/// </summary>
		internal Vector2 PartnerPoint { get { return displayed; } }
		internal CursorPresence PartnerSample { get { return partner == null ? null : partner.Cursor; } }
		internal CursorPresence Outgoing { get { return outgoing; } }

		internal SharedCursors(CoopPlugin plugin) { this.plugin = plugin; }

		internal void Observe(Reply reply) {
			self = reply.Player;
			host = reply.State.Host;
			// The first player whose Id is not ours; a third player would be ignored.
			partner = reply.State.Players.FirstOrDefault(p => p.Id != self);
			if (partner == null || partner.Cursor == null) { receivedTick = -1; return; }
			// Only a changed tick refreshes receivedAt, so a reply that repeats an old sample does
			// not keep the partner's pointer alive.
			if (partner.Cursor.Tick != receivedTick) { receivedTick = partner.Cursor.Tick; receivedAt = Time.realtimeSinceStartup; }
		}

		// Pointers meet where both players are in the same scene of the same campaign; in Sewing, at the same seam.
		string Context() {
			// An empty string means there is no shared place, and Tick then treats the local
			// pointer as not visible.
			if (!plugin.Campaign.Active || !Framework.SingletonBehaviour<GameManager>.HasInstance || plugin.Preview.Viewing) return "";
			string scene = Framework.SingletonBehaviour<GameManager>.Instance.CurrentScene.ToString();
			if (scene == "Sewing") {
				if (plugin.Work.Current == null) return "";
				// Example: campaign "c1" at epoch 3 with owned parts "seam/b" and "seam/a" gives
				// "c1/3/Sewing:seam/a", and "Sewing:idle" if we own no seam.
				scene += ":" + (plugin.Work.Current.Parts
					.Where(p => p.Owner == self && p.Resource.StartsWith("seam/"))
					.Select(p => p.Resource).OrderBy(s => s).FirstOrDefault() ?? "idle");
			}
			return plugin.Campaign.Current.Id + "/" + plugin.Campaign.Current.Epoch + "/" + scene;
		}

		// The camera the player interacts with at the table, else the main camera.
		static Camera TableCamera() {
			if (!Framework.SingletonBehaviour<SharedPanelInteractor>.HasInstance) return Camera.main;
			return Framework.SingletonBehaviour<SharedPanelInteractor>.Instance.InteractionCamera;
		}

		internal void Tick() {
			string screen = TestScreen ?? Context();
			Vector2 point = TestPoint ?? (Mouse.current == null ? Vector2.zero : Mouse.current.position.ReadValue());
			// Application focus is skipped for simulated points; the pointer must lie inside the
			// window, with width and height themselves excluded.
			bool visible = focused && screen.Length > 0 && plugin.Work.Connected && (TestPoint.HasValue || Application.isFocused)
				&& point.x >= 0 && point.y >= 0 && point.x < Screen.width && point.y < Screen.height;
			// Normalizing lets windows of different sizes agree, so x 960 on a 1920-wide window
			// becomes 0.5.
			var outgoing = new CursorPresence {
				Screen = screen,
				X = Mathf.Clamp01(point.x / Screen.width),
				Y = Mathf.Clamp01(point.y / Screen.height),
				Tick = ++tick, Visible = visible, InShop = plugin.Campaign.Active,
				Design = plugin.Design.Outgoing
			};
			bool over = !TestPoint.HasValue && EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
			if (visible && Framework.SingletonBehaviour<GameManager>.HasInstance
				&& Framework.SingletonBehaviour<GameManager>.Instance.CurrentScene == GameManager.Scene.CuttingRoom
				&& !plugin.PointerOverOverlay && !over) {
				var camera = TableCamera();
				if (camera != null && camera.pixelRect.Contains(point) && Framework.SingletonBehaviour<CuttingRoom>.HasInstance) {
					// A plane facing along Z through the fabric position, so the ray hit lies at
					// the fabric's depth.
					var plane = new Plane(Vector3.forward, Framework.SingletonBehaviour<CuttingRoom>.Instance.Fabric.transform.position);
					float distance;
					if (plane.Raycast(camera.ScreenPointToRay(point), out distance)) {
						var world = camera.ScreenPointToRay(point).GetPoint(distance);
						// Hits farther than 10000 on any axis are not sent, and World stays false,
						// so the partner uses X and Y instead.
						if (Math.Abs(world.x) <= 10000 && Math.Abs(world.y) <= 10000 && Math.Abs(world.z) <= 10000) {
							outgoing.World = true;
							outgoing.Point = new WireVector { X = world.x, Y = world.y, Z = world.z };
						}
					}
				}
			}
			this.outgoing = outgoing;
			var sample = partner == null ? null : partner.Cursor;
			// The partner is shown only when our own pointer is visible too, both screen strings
			// match, and their last new sample is under two seconds old.
			PartnerVisible = visible && sample != null && sample.Visible && sample.Screen == screen
				&& Time.realtimeSinceStartup - receivedAt < 2f;
			if (PartnerVisible) {
				var target = new Vector2(sample.X * Screen.width, sample.Y * Screen.height);
				// A world point is projected through our own camera, so a spot on the fabric lines
				// up even when the two views differ; z of 0 or less means the point is behind the
				// camera.
				if (sample.World) {
					var camera = TableCamera();
					if (camera == null) PartnerVisible = false;
					else {
						var projected = camera.WorldToScreenPoint(new Vector3(sample.Point.X, sample.Point.Y, sample.Point.Z));
						target = projected;
						if (projected.z <= 0) PartnerVisible = false;
					}
				}
				if (target.x < 0 || target.y < 0 || target.x > Screen.width || target.y > Screen.height) PartnerVisible = false;
				// Eases toward the target; at 60 frames per second the factor is about 0.4 of the
				// gap per frame, and after a screen change or a hidden spell it jumps straight
				// there.
				displayed = lastScreen == screen ? Vector2.Lerp(displayed, target, Mathf.Clamp01(Time.unscaledDeltaTime * 24)) : target;
				lastScreen = screen;
			} else lastScreen = null;
			// Hide the system pointer while the drawn one replaces it; restored on unfocus and unload.
			bool hide = visible && !RuntimeCheck.Enabled;
			// originalVisible is captured only on the first hiding frame, so later frames do not
			// save our own false.
			if (hide) { if (!replaced) originalVisible = Cursor.visible; replaced = true; Cursor.visible = false; }
			else if (replaced) { Cursor.visible = originalVisible; replaced = false; }
		}

		internal void Draw() {
			// The field is read once, so this pass draws a single sample.
			CursorPresence cursor = outgoing;
			if (cursor == null || !cursor.Visible) return;
			if (cyan == null) { cyan = Arrow(new Color(0.05f, 0.9f, 1f)); pink = Arrow(new Color(1f, 0.25f, 0.7f)); }
			var color = GUI.color;
			bool enabled = GUI.enabled;
			int depth = GUI.depth;
			// A lower GUI.depth draws on top; the caller's colour, enabled state and depth are
			// restored afterwards.
			GUI.enabled = true; GUI.color = Color.white; GUI.depth = -1000;
			Pointer(new Vector2(cursor.X * Screen.width, cursor.Y * Screen.height), self == host, "You");
			if (PartnerVisible) Pointer(displayed, partner.Id == host, partner.Name);
			GUI.color = color; GUI.enabled = enabled; GUI.depth = depth;
		}

		// Test seam: draws the pointers over the table camera's image and saves it as a PNG.
		internal void SavePreview(string path) {
			if (cyan == null) { cyan = Arrow(new Color(0.05f, 0.9f, 1f)); pink = Arrow(new Color(1f, 0.25f, 0.7f)); }
			var target = new RenderTexture(Screen.width, Screen.height, 24);
			var previous = RenderTexture.active;
			var camera = TableCamera();
			if (camera != null) {
				// Renders the camera into the temporary texture, then gives the camera back its
				// own target.
				var cameraTarget = camera.targetTexture; camera.targetTexture = target; camera.Render(); camera.targetTexture = cameraTarget;
			}
			RenderTexture.active = target;
			GL.PushMatrix();
			// The top-left origin flips Y, matching the GUI conversion in Pointer.
			GL.LoadPixelMatrix(0, Screen.width, Screen.height, 0);
			Graphics.DrawTexture(new Rect(outgoing.X * Screen.width - 2, (1 - outgoing.Y) * Screen.height - 2, 28, 38), self == host ? cyan : pink);
			if (PartnerVisible) Graphics.DrawTexture(new Rect(displayed.x - 2, Screen.height - displayed.y - 2, 28, 38), partner.Id == host ? cyan : pink);
			GL.PopMatrix();
			var texture = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
			// ReadPixels copies from the active render texture, which must still be target here.
			texture.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0); texture.Apply();
			System.IO.File.WriteAllBytes(path, texture.EncodeToPNG());
			RenderTexture.active = previous;
			UnityEngine.Object.Destroy(texture); target.Release(); UnityEngine.Object.Destroy(target);
		}

		void Pointer(Vector2 point, bool isHost, string name) {
			// GUI Y grows downward; a screen position's Y grows upward.
			float y = Screen.height - point.y;
			// The -2 offset puts the arrow tip, which starts at row 2 and column 2, on the point.
			GUI.DrawTexture(new Rect(point.x - 2, y - 2, 28, 38), isHost ? cyan : pink);
			var style = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = false };
			style.normal.textColor = Color.black;
			// A black copy one pixel down and right acts as a shadow under the coloured name.
			GUI.Label(new Rect(point.x + 19, y + 21, 180, 24), name, style);
			style.normal.textColor = isHost ? new Color(0.05f, 0.9f, 1f) : new Color(1f, 0.4f, 0.75f);
			GUI.Label(new Rect(point.x + 18, y + 20, 180, 24), name, style);
		}

		// A pointer in the player's colour with a dark edge and a white fill, so host and guest stay distinct.
		static Texture2D Arrow(Color outline) {
			var texture = new Texture2D(28, 38, TextureFormat.ARGB32, false) { filterMode = FilterMode.Point };
			for (int row = 0; row < 38; row++)
				for (int column = 0; column < 28; column++) {
					// The body widens by 0.7 columns per row, so row 20 reaches column 16.
					bool body = row >= 2 && row < 29 && column >= 2 && column <= 2 + row * 0.7f;
					bool stem = row >= 19 && row <= 35 && column >= 10 && column <= 16;
					bool fill = row >= 5 && row < 25 && column >= 5 && column < row * 0.7f - 1 || row >= 23 && row <= 32 && column >= 13 && column <= 14;
					bool edge = column == 2 || row == 2 || body && column > 1 + row * 0.7f || stem && (column == 10 || column == 16 || row == 35);
					// Texture rows start at the bottom, hence 37 - row; fill wins over edge, edge
					// over outline, and anything outside body and stem is transparent.
					texture.SetPixel(column, 37 - row, !body && !stem ? Color.clear : fill ? Color.white : edge ? new Color(0.05f, 0.05f, 0.1f) : outline);
				}
			texture.Apply(); return texture;
		}

		internal void Dispose() {
			if (replaced) Cursor.visible = originalVisible;
			if (cyan != null) UnityEngine.Object.Destroy(cyan);
			if (pink != null) UnityEngine.Object.Destroy(pink);
		}

		internal void FocusChanged(bool value) {
			focused = value;
			if (!value) {
				if (replaced) { Cursor.visible = originalVisible; replaced = false; }
				// A fresh tick with an empty screen and Visible left false makes the partner hide
				// our pointer at once.
				outgoing = new CursorPresence { Screen = "", Tick = ++tick, InShop = plugin.Campaign.Active, Design = plugin.Design.Outgoing };
				PartnerVisible = false;
			}
		}
	}
}
