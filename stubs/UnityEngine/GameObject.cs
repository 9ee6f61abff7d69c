// Stand-in for the engine's scene graph: GameObject, Component, Transform/RectTransform (hierarchy, Find by path, sibling order) and Instantiate's copying.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine {
	public sealed class GameObject : Object {
		// Root objects of every scene (and of no scene, for assets), in sibling order.
		internal static readonly List<GameObject> roots = new List<GameObject>();
		[NonSerialized] internal readonly List<Component> components = new List<Component>();
		[NonSerialized] internal int sceneHandle;
		[NonSerialized] bool active = true;

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, Type.EmptyTypes) { }
		public GameObject(string name, params Type[] components) : this(name, SceneManager.ActiveHandle, components) { }
		internal GameObject(string name, int scene, Type[] components, Type transformType = null) {
			objectName = name;
			sceneHandle = scene;
			var t = (Transform)Activator.CreateInstance(transformType ?? typeof(Transform), true);
			t.gameObject = this;
			this.components.Add(t);
			roots.Add(this);
			foreach (var type in components) AddComponent(type);
		}

		public Transform transform => (Transform)components[0];
		public GameObject gameObject => this;
		public bool activeSelf => active;
		public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		public Scene scene => new Scene(transform.root.gameObject.sceneHandle);
		/// <summary>
		/// Any string is accepted and stored, unlike Unity, which rejects a tag not defined in the
		/// project's tag list; Camera.main here matches the literal "MainCamera".
		/// </summary>
		public string tag { get; set; } = "Untagged";
		// Whether messages reach this object: active in a scene (assets get none).
		internal bool Running => activeInHierarchy && scene.IsValid();

		internal void SetActiveQuietly(bool value) => active = value;
		public void SetActive(bool value) {
			if (active == value) return;
			active = value;
			SyncTree();
		}
		internal void SyncTree() {
			foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.Sync();
		}

		internal void MoveToScene(int handle) {
			sceneHandle = handle;
			roots.Remove(this);
			roots.Add(this);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public Component AddComponent(Type componentType) {
			if (typeof(Transform).IsAssignableFrom(componentType)) {
				if (componentType == typeof(RectTransform) && !(transform is RectTransform)) transform.Become(new RectTransform());
				return transform;
			}
			if (typeof(EventSystems.UIBehaviour).IsAssignableFrom(componentType) || componentType == typeof(Canvas) || componentType == typeof(CanvasGroup))
				if (!(transform is RectTransform)) transform.Become(new RectTransform());
			var c = (Component)Activator.CreateInstance(componentType, true);
			c.gameObject = this;
			components.Add(c);
			if (c is MonoBehaviour b) { MonoBehaviour.all.Add(b); b.Sync(); }
			return c;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
		public T[] GetComponents<T>() => components.OfType<T>().ToArray();
		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) {
			var found = new List<T>();
			Collect(transform, includeInactive, found);
			return found.ToArray();
		}
		static void Collect<T>(Transform t, bool includeInactive, List<T> found) {
			if (!includeInactive && !t.gameObject.activeInHierarchy) return;
			found.AddRange(t.gameObject.components.OfType<T>());
			foreach (var child in t.children) Collect(child, includeInactive, found);
		}
		public T GetComponentInParent<T>() {
			for (Transform t = transform; t != null; t = t.parent)
				if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T c) return c;
			return default;
		}

		internal void DestroyNow() {
			if (destroyed) return;
			foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.Retire();
			Forget(transform);
			transform.Detach();
			roots.Remove(this);
		}
		static void Forget(Transform t) {
			foreach (var child in t.children) Forget(child);
			foreach (var c in t.gameObject.components) c.MarkDestroyed();
			t.gameObject.MarkDestroyed();
		}
	}

	public class Component : Object {
		[NonSerialized] internal GameObject gameObject_;
		public GameObject gameObject { get => gameObject_; internal set => gameObject_ = value; }
		public Transform transform => gameObject.transform;
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T[] GetComponents<T>() => gameObject.GetComponents<T>();
		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
		public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
		public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
		public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
		public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

		internal void DestroyNow() {
			if (destroyed) return;
			if (this is MonoBehaviour b) b.Retire();
			gameObject.components.Remove(this);
			MarkDestroyed();
		}
	}

	public class Transform : Component, IEnumerable {
		[NonSerialized] internal Transform parentTransform;
		[NonSerialized] internal List<Transform> children = new List<Transform>();
		public Vector3 localPosition { get; set; }
		public Quaternion localRotation { get; set; } = Quaternion.identity;
		public Vector3 localScale { get; set; } = Vector3.one;

		public Transform parent { get => parentTransform; set => SetParent(value, true); }
		public Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

		public Transform Find(string n) {
			Transform t = this;
			foreach (var part in n.Split('/')) {
				t = t.children.FirstOrDefault(c => c.name == part);
				if (t == null) return null;
			}
			return t;
		}
		public bool IsChildOf(Transform parent) {
			for (Transform t = this; t != null; t = t.parentTransform) if (t == parent) return true;
			return false;
		}

		List<Transform> Siblings => parentTransform != null ? parentTransform.children
			: GameObject.roots.Where(g => g.sceneHandle == root.gameObject.sceneHandle).Select(g => g.transform).ToList();
		public int GetSiblingIndex() => Siblings.IndexOf(this);
		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
		public void SetSiblingIndex(int index) {
			if (parentTransform != null) {
				parentTransform.children.Remove(this);
				parentTransform.children.Insert(Math.Max(0, Math.Min(index, parentTransform.children.Count)), this);
				return;
			}
			var siblings = Siblings;
			siblings.Remove(this);
			GameObject.roots.Remove(gameObject);
			int at = index < siblings.Count ? GameObject.roots.IndexOf(siblings[Math.Max(0, index)].gameObject) : GameObject.roots.Count;
			GameObject.roots.Insert(at, gameObject);
		}

		public void SetParent(Transform parent, bool worldPositionStays) {
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			int scene = root.gameObject.sceneHandle;
			Detach();
			if (parent == null) {
				gameObject.sceneHandle = scene;
				GameObject.roots.Add(gameObject);
			} else {
				GameObject.roots.Remove(gameObject);
				parentTransform = parent;
				parent.children.Add(this);
			}
			if (worldPositionStays) {
				position = pos;
				rotation = rot;
				Vector3 p = parent == null ? Vector3.one : parent.lossyScale;
				localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
			}
			gameObject.SyncTree();
		}
		internal void Detach() {
			if (parentTransform != null) parentTransform.children.Remove(this);
			parentTransform = null;
		}

		// Hands this transform's place, pose and children to a replacement (a Transform becoming a RectTransform).
		internal void Become(Transform replacement) {
			replacement.gameObject = gameObject;
			replacement.localPosition = localPosition;
			replacement.localRotation = localRotation;
			replacement.localScale = localScale;
			replacement.parentTransform = parentTransform;
			if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(this)] = replacement;
			replacement.children = children;
			foreach (var child in children) child.parentTransform = replacement;
			gameObject.components[0] = replacement;
			MarkDestroyed();
		}

		public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
		public Vector3 position {
			get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
			set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
		}
		public Quaternion rotation {
			get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
			set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
		}
		public Vector3 forward => rotation * Vector3.forward;
		public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
		public Vector3 TransformPoint(Vector3 position) {
			Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, position);
			return parentTransform == null ? p : parentTransform.TransformPoint(p);
		}
		public Vector3 InverseTransformPoint(Vector3 position) {
			if (parentTransform != null) position = parentTransform.InverseTransformPoint(position);
			Vector3 p = Quaternion.Inverse(localRotation) * (position - localPosition);
			return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
		}
		public Vector3 TransformVector(Vector3 vector) {
			Vector3 v = localRotation * Vector3.Scale(localScale, vector);
			return parentTransform == null ? v : parentTransform.TransformVector(v);
		}
	}

	public sealed class RectTransform : Transform {
		public Vector2 anchoredPosition { get; set; }
		public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
		public Vector2 offsetMin {
			get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
			set {
				Vector2 d = value - offsetMin;
				sizeDelta -= d;
				anchoredPosition += new Vector2(d.x * (1f - pivot.x), d.y * (1f - pivot.y));
			}
		}
		public Vector2 offsetMax {
			get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
			set {
				Vector2 d = value - offsetMax;
				sizeDelta += d;
				anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
			}
		}
		public Rect rect {
			get {
				Vector2 outer = parent is RectTransform p ? p.rect.size : new Vector2(Screen.width, Screen.height);
				float w = outer.x * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = outer.y * (anchorMax.y - anchorMin.y) + sizeDelta.y;
				return new Rect(-pivot.x * w, -pivot.y * h, w, h);
			}
		}
	}

	// Instantiate: copies a GameObject tree (or a single object) the way the engine's serializer does. Engine
	// types keep all their serialized state; other types their public and [SerializeField] fields. References
	// into the copied tree point at the copies; runtime listeners of events are not copied.
	static class Cloner {
		const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		internal static T Clone<T>(T original, Transform parent, bool worldPositionStays) where T : Object {
			if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
			var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
			if (source == null) {
				var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
				typeof(Object).GetConstructor(Type.EmptyTypes).Invoke(copy, null);
				map[original] = copy;
				CopyFields(original, copy, map);
				copy.name = original.name + "(Clone)";
				return (T)copy;
			}
			var clone = Build(source, map);
			foreach (var pair in map.ToList()) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
			clone.objectName = source.objectName + "(Clone)";
			clone.sceneHandle = SceneManager.ActiveHandle;
			if (parent != null) {
				GameObject.roots.Remove(clone);
				clone.transform.parentTransform = parent;
				parent.children.Add(clone.transform);
				if (worldPositionStays) {
					clone.transform.position = source.transform.position;
					clone.transform.rotation = source.transform.rotation;
				}
			}
			clone.SyncTree();
			return (T)(original is GameObject ? clone : map[original]);
		}

		static GameObject Build(GameObject source, Dictionary<Object, Object> map) {
			var copy = new GameObject(source.objectName, 0, Type.EmptyTypes, source.transform.GetType());
			copy.SetActiveQuietly(source.activeSelf);
			copy.tag = source.tag;
			map[source] = copy;
			map[source.transform] = copy.transform;
			foreach (var c in source.components.Skip(1)) {
				var cc = (Component)Activator.CreateInstance(c.GetType(), true);
				cc.gameObject = copy;
				copy.components.Add(cc);
				if (cc is MonoBehaviour b) MonoBehaviour.all.Add(b);
				map[c] = cc;
			}
			foreach (var child in source.transform.children) {
				var cc = Build(child.gameObject, map);
				GameObject.roots.Remove(cc);
				cc.transform.parentTransform = copy.transform;
				copy.transform.children.Add(cc.transform);
			}
			return copy;
		}

		static bool Engine(Type t) => t.Assembly == typeof(Object).Assembly;
		static bool Serialized(FieldInfo f) => !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && !f.IsLiteral
			&& (Engine(f.DeclaringType) || f.IsPublic || f.IsDefined(typeof(SerializeField)));

		static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0) {
			for (Type t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
				foreach (var f in t.GetFields(Fields))
					if (Serialized(f)) f.SetValue(to, Copy(f.GetValue(from), map, depth));
		}

		static object Copy(object value, Dictionary<Object, Object> map, int depth) {
			switch (value) {
				case null: return null;
				case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
				case string _: return value;
				case Array a:
					var array = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
					for (int i = 0; i < a.Length; i++) array.SetValue(Copy(a.GetValue(i), map, depth), i);
					return array;
				case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
					var copy = (IList)Activator.CreateInstance(value.GetType());
					foreach (var item in list) copy.Add(Copy(item, map, depth));
					return copy;
			}
			Type type = value.GetType();
			if (type.IsValueType || depth >= 10 || !type.IsDefined(typeof(SerializableAttribute), false) || typeof(Delegate).IsAssignableFrom(type)) return value;
			var nested = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) is ConstructorInfo ctor
				? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
			CopyFields(value, nested, map, depth + 1);
			return nested;
		}
	}
}
