// Stand-in for the engine's UI packages: UnityEngine.Events (UnityEvent), Canvas/CanvasGroup, uGUI (UnityEngine.UI)
// and its EventSystems. Nothing is laid out or drawn; buttons are pressed through EnginePlayer.Click.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events {
	public delegate void UnityAction();
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	// Persistent (editor-set) listeners do not exist here: scenes are built in code.
	[Serializable]
	public abstract class UnityEventBase {
		public int GetPersistentEventCount() => 0;
		public string GetPersistentMethodName(int index) => "";
		public abstract void RemoveAllListeners();
	}

	[Serializable]
	public class UnityEvent : UnityEventBase {
		[NonSerialized] readonly List<UnityAction> calls = new List<UnityAction>();
		public void AddListener(UnityAction call) => calls.Add(call);
		public override void RemoveAllListeners() => calls.Clear();
		public void Invoke() { foreach (var call in calls.ToList()) call(); }
	}
}

namespace UnityEngine {
	public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

	public sealed class Canvas : Behaviour {
		public RenderMode renderMode { get; set; }
		public int sortingOrder { get; set; }
		public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>() == null;
	}

	public sealed class CanvasGroup : Behaviour {
		public float alpha { get; set; } = 1f;
		public bool blocksRaycasts { get; set; } = true;
		public bool interactable { get; set; } = true;
	}

	public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
}

namespace UnityEngine.EventSystems {
	public class UIBehaviour : MonoBehaviour { }

	public class EventSystem : UIBehaviour {
		public static EventSystem current { get; set; }
		protected virtual void OnEnable() { if (current == null) current = this; }
		/// <summary>
		/// When the current system is disabled, current becomes null here even if another
		/// EventSystem is still enabled. Unity keeps a list of enabled systems and falls back to
		/// the next one.
		/// </summary>
		protected virtual void OnDisable() { if (current == this) current = null; }
		protected virtual void Update() { }
		// Nothing is drawn, so the pointer is never over a UI element.
		public bool IsPointerOverGameObject() => false;
	}

	public class BaseEventData {
		public BaseEventData(EventSystem eventSystem) { }
	}

	public class PointerEventData : BaseEventData {
		public enum InputButton { Left = 0, Right = 1, Middle = 2 }
		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
		public InputButton button { get; set; }
		public Vector2 position { get; set; }
	}

	public abstract class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.UI {
	public class Selectable : UIBehaviour {
		public bool interactable { get; set; } = true;
		// As the engine does: a CanvasGroup above that is not interactable makes this not interactable.
		public virtual bool IsInteractable() =>
			interactable && GetComponentsInParents<CanvasGroup>().All(g => !g.enabled || g.interactable);
		/// <summary>
		/// CanvasGroup here has no ignoreParentGroups, so every group up to the root counts. Unity
		/// stops the walk at a group that has that flag set.
		/// </summary>
		IEnumerable<T> GetComponentsInParents<T>() {
			for (Transform t = transform; t != null; t = t.parent)
				foreach (var c in t.gameObject.GetComponents<T>()) yield return c;
		}
	}

	public class Button : Selectable {
		[Serializable]
		public class ButtonClickedEvent : UnityEvent { }
		public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
	}

	public abstract class Graphic : UIBehaviour {
		Color graphicColor = Color.white;
		public virtual Color color { get => graphicColor; set => graphicColor = value; }
		public virtual bool raycastTarget { get; set; } = true;
		public RectTransform rectTransform => (RectTransform)transform;
	}

	public abstract class MaskableGraphic : Graphic { }

	public class Image : MaskableGraphic {
		public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
		public Sprite sprite { get; set; }
		public Type type { get; set; }
	}

	public class Text : MaskableGraphic {
		public virtual string text { get; set; } = "";
	}

	public class CanvasScaler : UIBehaviour {
		public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
		public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
		public ScaleMode uiScaleMode { get; set; }
		public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
		public ScreenMatchMode screenMatchMode { get; set; }
		public float matchWidthOrHeight { get; set; }
	}

	public class ContentSizeFitter : UIBehaviour {
		public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }
		public FitMode verticalFit { get; set; }
	}

	public class LayoutElement : UIBehaviour {
		public virtual float minHeight { get; set; } = -1f;
		public virtual float preferredHeight { get; set; } = -1f;
		public virtual float preferredWidth { get; set; } = -1f;
	}

	public abstract class LayoutGroup : UIBehaviour {
		public RectOffset padding { get; set; } = new RectOffset();
		public TextAnchor childAlignment { get; set; }
	}

	public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup {
		public float spacing { get; set; }
		public bool childForceExpandWidth { get; set; } = true;
		public bool childForceExpandHeight { get; set; } = true;
		public bool childControlWidth { get; set; } = true;
		public bool childControlHeight { get; set; } = true;
	}

	public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
	public class RectMask2D : UIBehaviour { }
	public class GraphicRaycaster : BaseRaycaster { }
}
