// Stand-in for the engine's rendering and physics types (textures, sprites, meshes, cameras, Graphics, GL, screen
// capture, 2D colliders): plain data holders; nothing is rendered or simulated.
using System;
using System.IO;

namespace UnityEngine {
	public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

	public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

	public class Texture : Object {
		public virtual int width { get; protected set; }
		public virtual int height { get; protected set; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
	}

	public sealed class Texture2D : Texture {
		Color[] pixels;
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) {
			this.width = width; this.height = height;
			pixels = new Color[width * height];
		}
		public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
		public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
		// Nothing is rendered, so there is nothing to read back.
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true) { }

		// Not PNG: a small raw format ("RAW1", width, height, then RGBA bytes).
		internal byte[] Encode() {
			var stream = new MemoryStream();
			var writer = new BinaryWriter(stream);
			writer.Write("RAW1".ToCharArray()); writer.Write(width); writer.Write(height);
			foreach (var c in pixels) foreach (var v in new[] { c.r, c.g, c.b, c.a }) writer.Write((byte)Math.Round(Mathf.Clamp01(v) * 255f));
			return stream.ToArray();
		}
	}

	public static class ImageConversion {
		public static byte[] EncodeToPNG(this Texture2D tex) => tex.Encode();
	}

	public class RenderTexture : Texture {
		public static RenderTexture active { get; set; }
		public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
		public void Release() { }
	}

	public sealed class Sprite : Object { }
	public class Material : Object { }

	public sealed class Mesh : Object {
		public Vector3[] vertices { get; set; } = new Vector3[0];
		public int vertexCount => vertices.Length;
	}

	public sealed class MeshFilter : Component {
		public Mesh sharedMesh { get; set; }
	}

	// An orthographic camera looking along its forward axis; the screen is Screen.width by Screen.height pixels.
	public sealed class Camera : Behaviour {
		public static Camera main => Array.Find(FindObjectsOfType<Camera>(), c => c.enabled && c.gameObject.tag == "MainCamera");
		public float orthographicSize { get; set; } = 5f;
		public RenderTexture targetTexture { get; set; }
		public Rect pixelRect { get; set; } = new Rect(0f, 0f, Screen.width, Screen.height);
		public void Render() { }

		/// <summary>
		/// Every camera projects orthographically with this half-size (height from
		/// orthographicSize, width scaled by pixelRect's aspect, so 5 on 1920 by 1080 gives about
		/// 8.89 by 5), unlike Unity, whose cameras can be perspective and are by default.
		/// </summary>
		Vector2 Half => new Vector2(orthographicSize * pixelRect.width / pixelRect.height, orthographicSize);
		public Vector3 WorldToScreenPoint(Vector3 position) {
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			return new Vector3(pixelRect.x + (local.x / Half.x + 1f) / 2f * pixelRect.width,
				pixelRect.y + (local.y / Half.y + 1f) / 2f * pixelRect.height, local.z);
		}
		public Vector3 ScreenToWorldPoint(Vector3 position) {
			var local = new Vector3(((position.x - pixelRect.x) / pixelRect.width * 2f - 1f) * Half.x,
				((position.y - pixelRect.y) / pixelRect.height * 2f - 1f) * Half.y, position.z);
			return transform.position + transform.rotation * local;
		}
		public Ray ScreenPointToRay(Vector3 pos) => new Ray(ScreenToWorldPoint(new Vector3(pos.x, pos.y, 0f)), transform.forward);
	}

	public class Graphics {
		public static void DrawTexture(Rect screenRect, Texture texture, Material mat = null, int pass = -1) { }
	}

	public sealed class GL {
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadPixelMatrix(float left, float right, float bottom, float top) { }
	}

	public class ScreenCapture {
		/// <summary>
		/// Writes a blank image at once, in the raw format from Texture2D.Encode rather than PNG,
		/// unlike Unity, which saves a PNG of the rendered screen.
		/// </summary>
		public static void CaptureScreenshot(string filename) =>
			File.WriteAllBytes(filename, new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false).EncodeToPNG());
	}

	public class Collider2D : Behaviour {
		public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
		public Vector2 ClosestPoint(Vector2 position) {
			Bounds b = bounds;
			return new Vector2(Mathf.Clamp(position.x, b.min.x, b.max.x), Mathf.Clamp(position.y, b.min.y, b.max.y));
		}
	}

	public class BoxCollider2D : Collider2D {
		public Vector2 size { get; set; } = Vector2.one;
		public Vector2 offset { get; set; }
		public override Bounds bounds {
			get {
				Vector3 s = transform.lossyScale;
				return new Bounds(transform.TransformPoint(offset), new Vector3(Math.Abs(size.x * s.x), Math.Abs(size.y * s.y), 0f));
			}
		}
	}

	public class Physics2D {
		public static void SyncTransforms() { }
	}
}
