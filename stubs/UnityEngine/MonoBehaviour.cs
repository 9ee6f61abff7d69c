// Stand-in for the engine's scripting components: Behaviour, MonoBehaviour (messages called by name), coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
	public class Behaviour : Component {
		bool isEnabled = true;
		public bool enabled {
			get => isEnabled;
			set { if (isEnabled == value) return; isEnabled = value; if (this is MonoBehaviour b) b.Sync(); }
		}
		public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
	}

	public class MonoBehaviour : Behaviour {
		internal static readonly List<MonoBehaviour> all = new List<MonoBehaviour>();
		[NonSerialized] bool awoken, enabledSent;
		[NonSerialized] internal bool started;

		internal bool Running => !destroyed && gameObject.Running;
		internal bool Ticking => enabledSent && Running;

		// Brings the messages up to date with the object's state: Awake once it is first active in a
		// scene, OnEnable/OnDisable as it becomes active and enabled or stops being so.
		internal void Sync() {
			if (destroyed) return;
			bool running = gameObject.Running;
			if (running && !awoken) { awoken = true; Send("Awake"); if (destroyed) return; }
			bool enable = running && enabled && awoken;
			if (enable && !enabledSent) { enabledSent = true; Send("OnEnable"); }
			else if (!enable && enabledSent) { enabledSent = false; Send("OnDisable"); }
			if (!running) StopAllCoroutines();
		}

		internal void Retire() {
			if (enabledSent) { enabledSent = false; Send("OnDisable"); }
			if (awoken) Send("OnDestroy");
			StopAllCoroutines();
			all.Remove(this);
		}

		internal void Send(string message, params object[] args) => Messages.Send(this, message, args);

		public Coroutine StartCoroutine(IEnumerator routine) {
			if (!Running) {
				Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
				return null;
			}
			var coroutine = new Coroutine(this, routine);
			Coroutine.running.Add(coroutine);
			coroutine.Step();
			return coroutine;
		}
		public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.Stop(); }
		public void StopCoroutine(IEnumerator routine) {
			foreach (var c in Coroutine.running.Where(c => c.owner == this && c.root == routine).ToList()) c.Stop();
		}
		public void StopAllCoroutines() {
			foreach (var c in Coroutine.running.Where(c => c.owner == this).ToList()) c.Stop();
		}
	}

	// Messages are found by name on the script's own classes, private ones too, as the engine does.
	static class Messages {
		static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();

		internal static MethodInfo Find(Type type, string message) {
			lock (cache) {
				if (cache.TryGetValue((type, message), out var found)) return found;
				for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
					found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
						.FirstOrDefault(m => m.Name == message && !m.IsGenericMethodDefinition);
				return cache[(type, message)] = found;
			}
		}

		internal static void Send(MonoBehaviour target, string message, object[] args) {
			var method = Find(target.GetType(), message);
			if (method == null) return;
			// A method whose parameter count differs from the arguments is skipped silently here;
			// Unity still calls some messages, such as OnCollisionEnter, when they are declared
			// without their parameter.
			if (method.GetParameters().Length != args.Length) return;
			try {
				if (method.Invoke(target, args) is IEnumerator routine && target.Running) target.StartCoroutine(routine);
			} catch (TargetInvocationException e) {
				Debug.LogException(e.InnerException);
			}
		}
	}

	public class YieldInstruction { }

	public sealed class WaitForSeconds : YieldInstruction {
		internal readonly float seconds;
		public WaitForSeconds(float seconds) { this.seconds = seconds; }
	}

	public abstract class CustomYieldInstruction : IEnumerator {
		public abstract bool keepWaiting { get; }
		public object Current => null;
		public bool MoveNext() => keepWaiting;
		public virtual void Reset() { }
	}

	public class WaitForSecondsRealtime : CustomYieldInstruction {
		float until = -1f;
		public float waitTime { get; set; }
		public WaitForSecondsRealtime(float time) { waitTime = time; }
		public override bool keepWaiting {
			get {
				if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
				bool wait = Time.realtimeSinceStartup < until;
				if (!wait) Reset();
				return wait;
			}
		}
		public override void Reset() { until = -1f; }
	}

	public sealed class Coroutine : YieldInstruction {
		internal static readonly List<Coroutine> running = new List<Coroutine>();
		internal readonly MonoBehaviour owner;
		internal readonly IEnumerator root;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		internal bool done;
		int readyFrame;
		float resumeAt = -1f;
		Coroutine waitFor;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine) {
			this.owner = owner;
			root = routine;
			stack.Push(routine);
		}

		internal bool Ready => !done && Time.frameCount >= readyFrame
			&& (resumeAt < 0f || Time.time >= resumeAt) && (waitFor == null || waitFor.done);

		internal void Stop() {
			done = true;
			running.Remove(this);
		}

		// Runs the routine to its next yield; a yielded IEnumerator runs to its end first (its own first
		// step at once), then the outer routine resumes in the same step.
		internal void Step() {
			resumeAt = -1f; waitFor = null;
			while (!done) {
				if (stack.Count == 0) { Stop(); return; }
				IEnumerator top = stack.Peek();
				bool moved;
				try { moved = top.MoveNext(); }
				catch (Exception e) { Debug.LogException(e); Stop(); return; }
				if (done) return;
				if (!moved) { stack.Pop(); continue; }
				object yielded = top.Current;
				if (yielded is IEnumerator nested) { stack.Push(nested); continue; }
				readyFrame = Time.frameCount + 1;
				if (yielded is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
				else if (yielded is Coroutine other) waitFor = other;
				return;
			}
		}

		internal static void StepAll() {
			foreach (var c in running.ToList()) if (c.Ready) c.Step();
		}
	}
}
