/*
 * Builds the mod's co-op screens out of copies of the game's own title-screen UI. Capture runs
 * once against the title screen: it creates a persistent overlay canvas, clones an options button,
 * the popup dialog and the save-slot panel into a hidden holder, and strips the clones of
 * components tied to the title screen. It also records the fonts, colours and plate sprite found
 * there. Button, Label, Field, Row, OpenPanel and Popup then build pieces under that canvas from
 * these templates or from scratch, sized through LayoutElements. Toast and Tick share static state
 * to show one reused note that fades out.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DressmakerCoop.Plugin {
	// Dressmaker's own title-screen components (options, save-slot selector,
	// confirmation dialog and save-slot buttons) already exist - we copy them so every
	// co-op screen looks and feels like the rest of the game instead of default Unity UI.
	internal static class CoopUi {
		/// <summary>
		/// Transform of the persistent overlay canvas, null until Capture gets past its checks;
		/// shades, panels, popups and the note are all parented here.
		/// </summary>
		static Transform root;
		static GameObject buttonTemplate, dialogTemplate, panelTemplate;
		static TMP_FontAsset bodyFont, headerFont;
		/// <summary>
		/// Fallback colours, used only when Capture cannot find the matching title-screen text.
		/// </summary>
		static Color bodyColour = new Color(0.25f, 0.2f, 0.17f);
		static Color headerColour = new Color(0.25f, 0.2f, 0.17f);
		/// <summary>
		/// Stays null unless Capture finds the save-slot header plate, in which case Field
		/// backgrounds use that sprite.
		/// </summary>
		static Sprite fieldSprite;
		static Color fieldColour = new Color(0.33f, 0.27f, 0.24f);
		/// <summary>
		/// Created lazily by the first Toast and reused afterwards; there is only ever one note on
		/// screen.
		/// </summary>
		static GameObject toast;
		/// <summary>
		/// toastUntil is when the note's fade reaches zero; toastAgainAt is the time until which a
		/// repeat of toastMessage is ignored.
		/// </summary>
		static float toastUntil, toastAgainAt;
		static string toastMessage;
		// What a copied component is named - anything that references game objects from
		// the title screen (dialog buttons, the options menu's page holder) must go.
		static readonly string[] Unwanted = { "LocalizeStringEvent", "LocalizeSpriteEvent",
			"SaveSlotPopup", "SaveSlotButton", "WelcomeLinkHandler", "TitleScreen", "AudioSource" };

		internal static bool Ready => root != null && buttonTemplate != null;
		internal static Transform Root => root;

		// Take everything from the title screen once; once the copies exist, later
		// calls do nothing.
		internal static void Capture(Transform title) {
			// Toast checks Ready itself; Button, OpenPanel and Popup do not, so they depend on a
			// successful Capture having run first.
			if (Ready) return;
			var optionsButton = title.Find("MenuHolder/Buttons/Options");
			var popupBlocker = title.Find("PopupBlocker");
			var slotSelector = title.Find("MenuHolder/SaveSlotSelector");
			// If any of the three pieces is missing, nothing is built and Ready stays false.
			if (optionsButton == null || popupBlocker == null || slotSelector == null) {
				Debug.LogWarning("[DressmakerCoop] The title screen changed; co-op screens are unavailable");
				return;
			}
			var host = new GameObject("DressmakerCoopUi", typeof(RectTransform),
				typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
			// Keeps the canvas and its templates alive after the title scene unloads, so later
			// scenes can still clone them.
			Object.DontDestroyOnLoad(host);
			var canvas = host.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			// Draws above overlay canvases with a lower sorting order.
			canvas.sortingOrder = 200;
			var scaler = host.GetComponent<CanvasScaler>();
			var source = title.GetComponent<CanvasScaler>();
			scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
			// Copying the title canvas's scaling makes the copied pieces come out at the same size
			// as on the title screen; without a source scaler it uses 1920x1080 with an even
			// width/height match.
			scaler.referenceResolution = source != null ? source.referenceResolution : new Vector2(1920, 1080);
			scaler.screenMatchMode = source != null ? source.screenMatchMode : CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
			scaler.matchWidthOrHeight = source != null ? source.matchWidthOrHeight : 0.5f;
			root = host.transform;

			// Copies live under an inactive holder, with the components that point at
			// the title screen removed, and are made visible when they are opened.
			var holder = new GameObject("Templates", typeof(RectTransform)).transform;
			holder.SetParent(root, false);
			// Clones placed under this inactive holder are inactive in the hierarchy, so their
			// components don't run; clones made later from them under an active parent do.
			holder.gameObject.SetActive(false);
			buttonTemplate = Copy(optionsButton.gameObject, holder);
			dialogTemplate = Copy(popupBlocker.gameObject, holder);
			panelTemplate = Copy(slotSelector.gameObject, holder);

			// These lookups read the live title screen, not the copies; any that fail leave the
			// defaults in place.
			var bodyText = popupBlocker.Find("Dialog/Text (TMP)");
			var header = slotSelector.Find("Header/Name");
			if (bodyText != null) {
				var text = bodyText.GetComponent<TMP_Text>();
				bodyFont = text.font;
				bodyColour = text.color;
			}
			if (header != null) {
				var text = header.GetComponent<TMP_Text>();
				headerFont = text.font;
				headerColour = text.color;
			}
			var headerPlate = slotSelector.Find("Header");
			if (headerPlate != null) {
				var image = headerPlate.GetComponent<Image>();
				fieldSprite = image.sprite;
				fieldColour = image.color;
			}
			// headerFont can still be null here if neither text was found, in which case labels
			// and fields get no captured font.
			if (bodyFont == null) bodyFont = headerFont;
		}

		static GameObject Copy(GameObject source, Transform parent) {
			// Passing false keeps the source's local layout values; resetting the name drops
			// Unity's "(Clone)" suffix so later Find paths still match.
			var copy = Object.Instantiate(source, parent, false);
			copy.name = source.name;
			// Active on its own, so clones made from the template later start visible even though
			// the template sits under an inactive holder.
			copy.SetActive(true);
			// Matches on the bare type name. The null check skips missing-script entries. ToArray
			// collects the list before anything is destroyed, and DestroyImmediate removes the
			// components at once so they are already gone when the template is next instantiated.
			foreach (var component in copy.GetComponentsInChildren<Component>(true).Where(
				c => c != null && Unwanted.Contains(c.GetType().Name)).ToArray())
				Object.DestroyImmediate(component);
			// A copied button still carries the title screen's own handlers.
			foreach (var button in copy.GetComponentsInChildren<Button>(true))
				button.onClick = new Button.ButtonClickedEvent();
			return copy;
		}

		internal static Button Button(Transform parent, string label, UnityEngine.Events.UnityAction action,
			float width = 360, float height = 71) {
			var go = Object.Instantiate(buttonTemplate, parent, false);
			go.name = "Button " + label;
			var text = go.GetComponentInChildren<TMP_Text>(true);
			if (text != null) {
				text.text = label;
				text.enableWordWrapping = false;
				// Auto-sizing caps the text at 30 for buttons shorter than 70, otherwise at the
				// template's own size, and shrinks it down to 18 to fit a single unwrapped line in
				// width minus 40; the default 360 wide leaves 320 for the text.
				text.fontSizeMax = height < 70 ? 30 : text.fontSize;
				text.fontSizeMin = 18;
				text.enableAutoSizing = true;
				var textElement = text.GetComponent<LayoutElement>() ?? text.gameObject.AddComponent<LayoutElement>();
				textElement.preferredWidth = width - 40;
			}
			// Layout groups such as Row or a panel's Content size the button from these values;
			// minHeight equal to the preferred height stops it being squeezed.
			var element = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
			element.preferredWidth = width;
			element.preferredHeight = height;
			element.minHeight = height;
			var button = go.GetComponent<Button>();
			if (action != null) button.onClick.AddListener(action);
			return button;
		}

		internal static TMP_Text Label(Transform parent, string text, float size = 30,
			bool heading = false, float width = 680) {
			// Built fresh rather than cloned; the LayoutElement's preferred width is what the text
			// wraps against inside a layout group.
			var go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
			go.transform.SetParent(parent, false);
			var label = go.GetComponent<TextMeshProUGUI>();
			label.font = heading ? headerFont : bodyFont;
			label.fontSize = size;
			label.color = heading ? headerColour : bodyColour;
			label.alignment = TextAlignmentOptions.Center;
			label.enableWordWrapping = true;
			label.richText = true;
			label.text = text;
			go.GetComponent<LayoutElement>().preferredWidth = width;
			return label;
		}

		/// <summary>
		/// Built from scratch: a tinted plate, a clipped text area, and placeholder and value texts
		/// wired into a TMP_InputField.
		/// </summary>
		internal static TMP_InputField Field(Transform parent, string placeholder, string value, float width = 560) {
			var go = new GameObject("Field", typeof(RectTransform), typeof(Image),
				typeof(TMP_InputField), typeof(LayoutElement));
			go.transform.SetParent(parent, false);
			var background = go.GetComponent<Image>();
			background.sprite = fieldSprite; // nine-sliced plate the rest of the title screen uses
			background.type = Image.Type.Sliced;
			background.color = fieldColour;
			var element = go.GetComponent<LayoutElement>();
			element.preferredWidth = width;
			element.preferredHeight = 56;
			element.minHeight = 56;
			// RectMask2D clips text that scrolls past the area, which is inset 18 units left and
			// right and 6 top and bottom from the plate.
			var area = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
			area.SetParent(go.transform, false);
			area.anchorMin = Vector2.zero;
			area.anchorMax = Vector2.one;
			area.offsetMin = new Vector2(18, 6);
			area.offsetMax = new Vector2(-18, -6);

			// Makes a single-line text that fills the text area; used once for the placeholder and
			// once for the value.
			System.Func<string, TextMeshProUGUI> make = name => {
				var text = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
				text.rectTransform.SetParent(area, false);
				text.rectTransform.anchorMin = Vector2.zero;
				text.rectTransform.anchorMax = Vector2.one;
				text.rectTransform.offsetMin = text.rectTransform.offsetMax = Vector2.zero;
				text.font = headerFont;
				text.fontSize = 28;
				text.color = headerColour;
				text.alignment = TextAlignmentOptions.MidlineLeft;
				text.enableWordWrapping = false;
				return text;
			};
			var placeholderText = make("Placeholder");
			placeholderText.text = placeholder;
			placeholderText.fontStyle = FontStyles.Italic;
			// Same colour as the entered text at 45% opacity, so the hint reads as faded.
			placeholderText.color = new Color(headerColour.r, headerColour.g, headerColour.b, 0.45f);
			var field = go.GetComponent<TMP_InputField>();
			field.textViewport = area;
			field.textComponent = make("Text");
			field.placeholder = placeholderText;
			field.fontAsset = headerFont;
			field.pointSize = 28;
			field.caretColor = headerColour;
			field.customCaretColor = true;
			field.selectionColor = new Color(headerColour.r, headerColour.g, headerColour.b, 0.35f);
			// A null value becomes an empty field, which shows the placeholder.
			field.text = value ?? "";
			return field;
		}

		/// <summary>
		/// Children are laid out at their own preferred sizes, centred, and spread out by the
		/// spacing.
		/// </summary>
		internal static Transform Row(Transform parent, float spacing = 16) {
			var go = new GameObject("Row", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
			go.transform.SetParent(parent, false);
			var group = go.GetComponent<HorizontalLayoutGroup>();
			group.spacing = spacing;
			group.childAlignment = TextAnchor.MiddleCenter;
			group.childControlWidth = group.childControlHeight = true;
			group.childForceExpandWidth = group.childForceExpandHeight = false;
			return go.transform;
		}

		// A copy of the title screen's save-slot panel with its contents removed.
		internal sealed class Panel {
			public GameObject Shade;
			public Transform Content;
			public TMP_Text Title;
			// The panel's own "Cancel" button, relabelled as the way back.
			public Button Back;
			/// <summary>
			/// Destroy is deferred to the end of the frame, so cleared children still count in
			/// Content until then; ToArray keeps the loop off the live child list.
			/// </summary>
			public void Clear() { foreach (var c in Content.Cast<Transform>().ToArray()) Object.Destroy(c.gameObject); }
			public void Close() { if (Shade != null) Object.Destroy(Shade); }
		}

		/// <summary>
		/// Clones the save-slot panel onto a fresh shade, centres it, and puts an empty vertical
		/// Content in place of its slot buttons, keeping the header and Cancel button.
		/// </summary>
		internal static Panel OpenPanel(string title, UnityEngine.Events.UnityAction back) {
			var shade = Shade("Co-op screen", 0.45f);
			var panel = Object.Instantiate(panelTemplate, shade.transform, false);
			panel.name = "Co-op panel";
			var panelRect = (RectTransform)panel.transform;
			panelRect.anchorMin = panelRect.anchorMax = new Vector2(0.5f, 0.5f);
			panelRect.anchoredPosition = Vector2.zero;
			// What sits where the save slots are belongs to the save-slot screen.
			var holder = panel.transform.Find("ButtonHolder");
			// Content takes the removed holder's sibling index so it stays between the header and
			// the Cancel button; with no holder it goes first.
			var place = holder == null ? 0 : holder.GetSiblingIndex();
			// Immediate destruction frees that slot now rather than at the end of the frame.
			if (holder != null) Object.DestroyImmediate(holder.gameObject);
			var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup),
				typeof(LayoutElement), typeof(ContentSizeFitter)).transform;
			content.SetParent(panel.transform, false);
			content.SetSiblingIndex(place);
			var group = content.GetComponent<VerticalLayoutGroup>();
			group.spacing = 14;
			group.childAlignment = TextAnchor.UpperCenter;
			group.childControlWidth = group.childControlHeight = true;
			group.childForceExpandWidth = group.childForceExpandHeight = false;
			group.padding = new RectOffset(30, 30, 46, 10);
			content.GetComponent<LayoutElement>().preferredWidth = 760;
			((RectTransform)content).sizeDelta = new Vector2(760, 400);
			// The 400 height is only a start; the fitter grows or shrinks Content to its
			// children's preferred height.
			content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

			var headerText = panel.transform.Find("Header/Name");
			var heading = headerText == null ? null : headerText.GetComponent<TMP_Text>();
			if (heading != null) heading.text = title;
			var cancel = panel.transform.Find("Cancel");
			var returnButton = cancel == null ? null : cancel.GetComponent<Button>();
			if (returnButton != null) {
				var label = returnButton.GetComponentInChildren<TMP_Text>(true);
				if (label != null) label.text = "Back";
				// The template's own click handlers were removed in Copy, so back is the only
				// listener.
				if (back != null) returnButton.onClick.AddListener(back);
			}
			// Title and Back are null when the clone lacks a Header/Name or Cancel child.
			return new Panel { Shade = shade, Content = content, Title = heading, Back = returnButton };
		}

		/// <summary>
		/// A full-screen black Image; its alpha sets how far the game behind is dimmed, and being a
		/// raycast target it also takes clicks meant for what lies behind.
		/// </summary>
		static GameObject Shade(string name, float alpha) {
			var shade = new GameObject(name, typeof(RectTransform), typeof(Image));
			shade.transform.SetParent(root, false);
			var rect = (RectTransform)shade.transform;
			rect.anchorMin = Vector2.zero;
			rect.anchorMax = Vector2.one;
			rect.offsetMin = rect.offsetMax = Vector2.zero;
			shade.GetComponent<Image>().color = new Color(0, 0, 0, alpha);
			return shade;
		}

		// The confirmation dialog, with whatever buttons a choice needs. Returns the
		// popup so a later host message that settles the choice can dismiss it.
		internal static GameObject Popup(string message, params KeyValuePair<string, UnityEngine.Events.UnityAction>[] choices) {
			// Stretched over the whole canvas; the CanvasGroup, if any, is forced fully visible
			// and interactive whatever state the copy was captured in.
			var popup = Object.Instantiate(dialogTemplate, root, false);
			popup.name = "Co-op popup";
			var popupRect = (RectTransform)popup.transform;
			popupRect.anchorMin = Vector2.zero;
			popupRect.anchorMax = Vector2.one;
			popupRect.offsetMin = popupRect.offsetMax = Vector2.zero;
			var canvasGroup = popup.GetComponent<CanvasGroup>();
			if (canvasGroup != null) { canvasGroup.alpha = 1; canvasGroup.interactable = canvasGroup.blocksRaycasts = true; }
			var text = popup.transform.Find("Dialog/Text (TMP)");
			if (text != null) text.GetComponent<TMP_Text>().text = message;
			var buttons = popup.transform.Find("Dialog/Buttons");
			if (buttons != null) {
				// The first button child serves as the model for each choice. All original buttons
				// are hidden and one clone per choice is added, so the dialog shows exactly the
				// choices passed.
				var template = buttons.childCount > 0 ? buttons.GetChild(0).gameObject : null;
				foreach (var child in buttons.Cast<Transform>().ToArray()) child.gameObject.SetActive(false);
				foreach (var choice in choices) {
					var pick = choice;
					var go = Object.Instantiate(template, buttons, false);
					go.SetActive(true);
					var label = go.GetComponentInChildren<TMP_Text>(true);
					if (label != null) label.text = pick.Key;
					var button = go.GetComponent<Button>();
					button.onClick = new Button.ButtonClickedEvent();
					// Any choice schedules the popup for destruction before running its action, so
					// the action can open another popup or screen.
					button.onClick.AddListener(() => { Object.Destroy(popup); if (pick.Value != null) pick.Value(); });
				}
			}
			// Last sibling under the root, so it draws over open panels and earlier popups.
			popup.transform.SetAsLastSibling();
			return popup;
		}

		internal static KeyValuePair<string, UnityEngine.Events.UnityAction> Choice(string label, UnityEngine.Events.UnityAction action) {
			return new KeyValuePair<string, UnityEngine.Events.UnityAction>(label, action);
		}

		// A short note at the top of the screen that fades away on its own.
		internal static void Toast(string message) {
			// Visible for 4 seconds per call. Example: a note at t=100 stays until 104; the same
			// text at 105 is dropped because toastAgainAt is 110, while a different text at 105
			// shows at once and resets both times.
			if (!Ready || string.IsNullOrEmpty(message)) return;
			// The same message again is ignored for a while rather than shown anew.
			if (message == toastMessage && Time.realtimeSinceStartup < toastAgainAt) return;
			toastMessage = message;
			toastAgainAt = Time.realtimeSinceStartup + 10f;
			if (toast == null) {
				// The note is the dialog plate without its buttons, pinned to the top centre 24
				// units down.
				var plate = dialogTemplate.transform.Find("Dialog");
				toast = Object.Instantiate(plate.gameObject, root, false);
				toast.name = "Co-op note";
				var buttons = toast.transform.Find("Buttons");
				if (buttons != null) Object.DestroyImmediate(buttons.gameObject);
				var rect = (RectTransform)toast.transform;
				rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 1f);
				rect.anchoredPosition = new Vector2(0, -24);
				// Both settings let clicks pass through the note to whatever lies under it.
				foreach (var graphic in toast.GetComponentsInChildren<Graphic>()) graphic.raycastTarget = false;
				toast.AddComponent<CanvasGroup>().blocksRaycasts = false;
			}
			var text = toast.transform.Find("Text (TMP)");
			if (text != null) {
				var tmp = text.GetComponent<TMP_Text>();
				tmp.text = message;
				tmp.fontSize = 26;
			}
			toast.SetActive(true);
			toast.transform.SetAsLastSibling();
			// Restores full opacity in case a previous note was partway through fading.
			toast.GetComponent<CanvasGroup>().alpha = 1;
			toastUntil = Time.realtimeSinceStartup + 4f;
		}

		/// <summary>
		/// Must be called repeatedly for the note to fade and hide; alpha is the remaining time
		/// over 0.6 seconds, clamped, so 0.3 seconds left gives 0.5, and the note is hidden once
		/// time runs out.
		/// </summary>
		internal static void Tick() {
			if (toast == null || !toast.activeSelf) return;
			var remaining = toastUntil - Time.realtimeSinceStartup;
			toast.GetComponent<CanvasGroup>().alpha = Mathf.Clamp01(remaining / 0.6f);
			if (remaining <= 0) toast.SetActive(false);
		}
	}
}
