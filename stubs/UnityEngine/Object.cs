// Stand-in for the engine's base object (UnityEngine.Object: lifetime, "== null" after Destroy, Instantiate, lookups), ScriptableObject and Resources.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
	public class Object {
		static readonly List<Object> live = new List<Object>();
		static readonly List<Object> pendingDestroy = new List<Object>();
		static int lastId;
		[NonSerialized] readonly int id;
		[NonSerialized] internal bool destroyed;
		[NonSerialized] internal string objectName = "";

		public Object() {
			lock (live) { id = ++lastId; live.Add(this); }
		}

		public string name {
			get => this is Component c ? c.gameObject.objectName : objectName;
			set { if (this is Component c) c.gameObject.objectName = value; else objectName = value; }
		}

		public int GetInstanceID() => id;
		public override int GetHashCode() => id;
		public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
		public override string ToString() => destroyed ? "null" : name + " (" + GetType().FullName + ")";

		static bool IsNull(Object o) => (object)o == null || o.destroyed;
		public static bool operator ==(Object x, Object y) {
			bool xNull = IsNull(x), yNull = IsNull(y);
			if (xNull || yNull) return xNull && yNull;
			return ReferenceEquals(x, y);
		}
		public static bool operator !=(Object x, Object y) => !(x == y);
		public static implicit operator bool(Object exists) => !IsNull(exists);

		internal static List<Object> Live() { lock (live) return live.Where(o => !o.destroyed).ToList(); }

		public static void Destroy(Object obj) {
			if (IsNull(obj)) return;
			lock (pendingDestroy) if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
		}

		public static void DestroyImmediate(Object obj) {
			if (IsNull(obj)) return;
			// A Transform is silently left in place here; Unity also refuses to destroy a
			// Transform component, but logs an error saying so.
			if (obj is GameObject go) go.DestroyNow();
			else if (obj is Component c) { if (!(c is Transform)) c.DestroyNow(); }
			else obj.MarkDestroyed();
		}

		internal void MarkDestroyed() {
			destroyed = true;
			lock (live) live.Remove(this);
		}

		internal static void RunPendingDestroys() {
			List<Object> batch;
			lock (pendingDestroy) { batch = pendingDestroy.ToList(); pendingDestroy.Clear(); }
			foreach (var obj in batch) DestroyImmediate(obj);
		}

		public static void DontDestroyOnLoad(Object target) {
			GameObject go = target is Component c ? c.gameObject : target as GameObject;
			if (go == null) return;
			go.transform.root.gameObject.MoveToScene(SceneManagement.SceneManager.DontDestroyOnLoadHandle);
		}

		public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
		public static T[] FindObjectsOfType<T>() where T : Object =>
			Live().OfType<T>().Where(o => o is GameObject g ? g.activeInHierarchy && g.scene.IsValid()
				: o is Component c ? c.gameObject.activeInHierarchy && c.gameObject.scene.IsValid() : true).ToArray();

		public static T Instantiate<T>(T original) where T : Object => Cloner.Clone(original, null, false);
		public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloner.Clone(original, parent, false);
		public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Cloner.Clone(original, parent, worldPositionStays);
	}

	public class ScriptableObject : Object { }

	public class Resources {
		public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live().Where(type.IsInstanceOfType).ToArray();
		public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live().OfType<T>().ToArray();
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute { }
}
