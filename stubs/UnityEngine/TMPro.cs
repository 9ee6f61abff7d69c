// Stand-in for the TextMeshPro package (namespace TMPro): text components and input fields hold their text; nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro {
	public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

	public enum TextAlignmentOptions { Center = 514, MidlineLeft = 4097 }

	public abstract class TMP_Asset : ScriptableObject { }

	public class TMP_FontAsset : TMP_Asset { }

	public abstract class TMP_Text : MaskableGraphic {
		Color textColor = Color.white;
		string content = "";
		/// <summary>
		/// Setting the text here only stores it; TextMeshPro also marks the mesh and layout for
		/// rebuilding.
		/// </summary>
		public virtual string text { get => content; set => content = value; }
		public override Color color { get => textColor; set => textColor = value; }
		public TMP_FontAsset font { get; set; }
		public float fontSize { get; set; } = 36f;
		public float fontSizeMin { get; set; }
		public float fontSizeMax { get; set; }
		public bool enableAutoSizing { get; set; }
		public bool enableWordWrapping { get; set; } = true;
		public FontStyles fontStyle { get; set; }
		public TextAlignmentOptions alignment { get; set; }
		public bool richText { get; set; } = true;
	}

	public class TextMeshProUGUI : TMP_Text { }

	public class TMP_InputField : Selectable {
		string content = "";
		public string text { get => content; set => content = value ?? ""; }
		public TMP_Text textComponent { get; set; }
		public Graphic placeholder { get; set; }
		public RectTransform textViewport { get; set; }
		public TMP_FontAsset fontAsset { get; set; }
		public float pointSize { get; set; }
		public Color caretColor { get; set; }
		public bool customCaretColor { get; set; }
		public Color selectionColor { get; set; }
	}
}
