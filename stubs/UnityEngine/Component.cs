// Stand-in for Unity's components and behaviours: lifecycle messages (Awake, OnEnable, Start,
// Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy) found by name, as Unity does, and
// coroutines resumed by the engine loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        private GameObject owner;

        internal void Attach(GameObject gameObject) => owner = gameObject;

        public GameObject gameObject => owner;

        public Transform transform => owner.transform;

        public override string name { get => owner?.name; set { if (owner != null) owner.name = value; } }

        /// <summary>
        /// Each component here keeps a tag of its own. In Unity the tag belongs to the GameObject,
        /// so all of its components read and set the same one.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public T GetComponent<T>() => owner.GetComponent<T>();

        public Component GetComponent(Type type) => owner.GetComponent(type);

        public T[] GetComponents<T>() => owner.GetComponents<T>();

        public Component GetComponentInChildren(Type type, bool includeInactive) => owner.GetComponentInChildren(type, includeInactive);

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour mb && gameObject.activeInHierarchy) { if (value) mb.Enable(); else mb.Disable(); }
            }
        }

        public bool isActiveAndEnabled => this && isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private readonly List<IEnumerator> routines = new List<IEnumerator>();
        private bool awake, started, running;

        internal void Awaken()
        {
            if (awake || !gameObject.activeInHierarchy) return;
            awake = true;
            Invoke("Awake");
            if (this && enabled) Enable();
        }

        internal void Enable()
        {
            if (!awake) { Awaken(); return; }
            if (running || !this) return;
            running = true;
            live.Add(this);
            Invoke("OnEnable");
        }

        internal void Disable()
        {
            if (!running) return;
            running = false;
            live.Remove(this);
            // This stub drops the coroutines on every disable. Unity stops them when the
            // GameObject is deactivated or the behaviour is destroyed, but not when only enabled
            // is set to false.
            routines.Clear();
            Invoke("OnDisable");
        }

        // Calls a lifecycle message by name, public or not, as Unity does.
        internal bool Invoke(string message)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                var result = m.Invoke(this, null);
                if (result is IEnumerator routine) StartCoroutine(routine);
                return true;
            }
            return false;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            routines.Add(routine);
            // Runs to its first yield at once, as Unity does.
            Step(routine);
            return new Coroutine(routine);
        }

        public void StopCoroutine(Coroutine routine) => routines.Remove(routine.routine);

        public void StopAllCoroutines() => routines.Clear();

        private void Step(IEnumerator routine)
        {
            if (!routine.MoveNext()) routines.Remove(routine);
        }

        // Each engine phase resumes the coroutines waiting for it: a frame's end for
        // WaitForEndOfFrame, the next frame for anything else.
        internal static void Tick(string message)
        {
            foreach (var b in live.ToArray())
            {
                if (!b.running || !b) continue;
                try
                {
                    if (message == "Update" && !b.started) { b.started = true; b.Invoke("Start"); if (!b.running) continue; }
                    if (message != null) b.Invoke(message);
                    bool endOfFrame = message == null;
                    if (message != "Update" && !endOfFrame) continue;
                    // Here any yield other than WaitForEndOfFrame resumes on the next Update. So
                    // WaitForSeconds waits only one frame, and a yielded Coroutine is not waited
                    // on, where Unity honours both.
                    foreach (var r in b.routines.ToArray())
                        if ((r.Current is WaitForEndOfFrame) == endOfFrame && b.routines.Contains(r)) b.Step(r);
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // The nearest rigidbody on the collider's own object or an ancestor.
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (t.GetComponent<Rigidbody>() is Rigidbody body) return body;
                return null;
            }
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class YieldInstruction { }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly IEnumerator routine;
        internal Coroutine(IEnumerator routine) => this.routine = routine;
    }
}
