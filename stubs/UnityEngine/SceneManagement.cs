// Stand-in for the engine's scene management (UnityEngine.SceneManagement): scenes have no files; a load builds the scene through EnginePlayer.SceneBuilder.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement {
	public enum LoadSceneMode { Single = 0, Additive = 1 }

	public struct Scene {
		internal readonly int handle;
		internal Scene(int handle) { this.handle = handle; }
		public string name => SceneManager.NameOf(handle);
		public bool IsValid() => handle != 0;
		public override string ToString() => name;
	}

	public class SceneManager {
		internal const int DontDestroyOnLoadHandle = -1;
		static readonly Dictionary<int, string> names = new Dictionary<int, string> { [DontDestroyOnLoadHandle] = "DontDestroyOnLoad", [1] = "" };
		internal static int ActiveHandle { get; private set; } = 1;
		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

		internal static string NameOf(int handle) => names.TryGetValue(handle, out var n) ? n : null;
		public static Scene GetActiveScene() => new Scene(ActiveHandle);

		public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
		public static void LoadScene(string sceneName, LoadSceneMode mode) {
			// The old scene is unloaded and the new one is built inside this call, for any name.
			// Unity loads in the next frame, and only scenes that are in the build settings.
			if (mode == LoadSceneMode.Single)
				foreach (var root in GameObject.roots.Where(g => g.sceneHandle > 0).ToList()) Object.DestroyImmediate(root);
			ActiveHandle = names.Keys.Max() + 1;
			names[ActiveHandle] = sceneName;
			EnginePlayer.SceneBuilder?.Invoke(sceneName);
			sceneLoaded?.Invoke(new Scene(ActiveHandle), mode);
		}
	}
}
