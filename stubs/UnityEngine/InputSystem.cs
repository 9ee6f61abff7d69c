// Stand-in for the Input System package (UnityEngine.InputSystem) and the legacy Input class: devices exist once
// added; EnginePlayer.Key holds a keyboard key for one frame, and a click on a uGUI button presses the mouse's left button for one.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem {
	public abstract class InputControl { }

	public abstract class InputControl<TValue> : InputControl where TValue : struct {
		public abstract TValue ReadValue();
	}

	public class InputDevice : InputControl { }

	public static class InputSystem {
		static readonly List<InputDevice> devices = new List<InputDevice>();

		public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice {
			var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
			devices.Add(device);
			if (device is Keyboard keyboard) Keyboard.current = keyboard;
			if (device is Mouse mouse) Mouse.current = mouse;
			return device;
		}

		internal static void NextFrame() {
			foreach (var device in devices) {
				if (device is Keyboard keyboard) keyboard.NextFrame();
				if (device is Mouse mouse) mouse.NextFrame();
			}
		}
	}

	public class Pointer : InputDevice {
		public Controls.Vector2Control position { get; } = new Controls.Vector2Control();
	}

	public class Mouse : Pointer {
		public static Mouse current { get; internal set; }
		public Controls.ButtonControl leftButton { get; } = new Controls.ButtonControl();
		bool clicked;

		internal void Click() { clicked = true; }

		// A click is down for the coming frame and up the frame after.
		internal void NextFrame() {
			leftButton.Set(clicked);
			clicked = false;
		}
	}

	public class Keyboard : InputDevice {
		public static Keyboard current { get; internal set; }
		readonly Dictionary<string, Controls.KeyControl> keys = new Dictionary<string, Controls.KeyControl>(StringComparer.OrdinalIgnoreCase);
		readonly List<string> held = new List<string>();

		public Controls.KeyControl f8Key => Key("F8");
		public Controls.KeyControl escapeKey => Key("escape");

		Controls.KeyControl Key(string name) {
			if (!keys.TryGetValue(name, out var key)) keys[name] = key = new Controls.KeyControl();
			return key;
		}
		internal void Hold(string name) { lock (held) held.Add(name); }

		// Keys held for the coming frame go down; the ones down last frame come up.
		internal void NextFrame() {
			foreach (var key in keys.Values) key.Set(false);
			lock (held) {
				foreach (var name in held) Key(name).Set(true);
				held.Clear();
			}
		}
	}
}

namespace UnityEngine.InputSystem.Controls {
	public class AxisControl : InputControl<float> {
		internal float value;
		public override float ReadValue() => value;
	}

	public class ButtonControl : AxisControl {
		int pressedFrame = -1;
		public bool isPressed => value > 0.5f;
		public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
		internal void Set(bool down) {
			if (down == isPressed) return;
			value = down ? 1f : 0f;
			if (down) pressedFrame = Time.frameCount;
		}
	}

	public class KeyControl : ButtonControl { }

	// Nothing moves the pointer here.
	public class Vector2Control : InputControl<Vector2> {
		public override Vector2 ReadValue() => Vector2.zero;
	}
}

namespace UnityEngine {
	public class Input {
		public static Vector3 mousePosition => InputSystem.Mouse.current == null ? Vector3.zero : (Vector3)InputSystem.Mouse.current.position.ReadValue();
	}
}
