// Stand-in for Unity's GameObject: a named holder of components with a transform hierarchy.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, new Type[0]) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            all.Add(this);
            AddComponent(typeof(Transform));
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];

        public GameObject gameObject => this;

        public HideFlags hideFlags { get; set; }

        public Scene scene => SceneManager.GetActiveScene();

        public bool activeSelf => active;

        public bool activeInHierarchy => this && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // This stub sends OnEnable to every MonoBehaviour below, even ones whose enabled is
            // false or whose own object stays inactive. Unity sends it only to enabled behaviours
            // that become active in the hierarchy.
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) if (value) b.Enable(); else b.Disable();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            // A RectTransform replaces the plain Transform every GameObject starts with.
            if (typeof(Transform).IsAssignableFrom(type) && components.Count > 0)
            {
                if (type == components[0].GetType()) return components[0];
                var old = (Transform)components[0];
                var rect = (Transform)Activator.CreateInstance(type, true);
                rect.Attach(this);
                components[0] = rect;
                rect.TakeOver(old);
                return rect;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (c is MonoBehaviour mb) mb.Awaken();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public Component GetComponentInChildren(Type type, bool includeInactive) =>
            GetComponentsInChildren<Component>(includeInactive).FirstOrDefault(type.IsInstanceOfType);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + (parent == null ? "(Clone)" : ""));
            copy.active = active;
            var map = new Dictionary<Component, Component>();
            foreach (var c in components)
            {
                Component target;
                if (c is Transform)
                {
                    target = components[0].GetType() == typeof(Transform) ? copy.transform : copy.AddComponent(c.GetType());
                    ((Transform)target).CopyFrom((Transform)c);
                }
                else
                {
                    target = (Component)Activator.CreateInstance(c.GetType(), true);
                    target.Attach(copy);
                    copy.components.Add(target);
                }
                map[c] = target;
            }
            // Each child's Clone wakes its behaviours before SetParent attaches it, so the child's
            // Awake sees no parent. Unity's Instantiate builds the whole copy before any Awake
            // runs.
            foreach (Transform child in transform.children.ToArray())
                child.gameObject.Clone(copy.transform).transform.SetParent(copy.transform);
            // Field values are copied after the hierarchy exists, so references into the cloned
            // object are pointed at their copies.
            var inside = copy.transform.SelfAndDescendants().ToList();
            var originals = transform.SelfAndDescendants().ToList();
            for (int i = 0; i < originals.Count; i++)
                foreach (var c in originals[i].gameObject.components)
                {
                    var twin = inside[i].gameObject.components[originals[i].gameObject.components.IndexOf(c)];
                    if (c is Transform) continue;
                    for (var t = c.GetType(); t != typeof(Component) && t != null; t = t.BaseType)
                        foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (f.DeclaringType == typeof(Behaviour) || f.DeclaringType == typeof(MonoBehaviour)) continue;
                            // This stub copies every field, private and unserialized ones too, and
                            // shares lists and arrays with the original. Unity's Instantiate
                            // copies only serialized fields and gives the clone its own lists and
                            // arrays.
                            var v = f.GetValue(c);
                            f.SetValue(twin, Remap(v, originals, inside));
                        }
                    if (c is Behaviour b) ((Behaviour)twin).enabled = b.enabled;
                }
            foreach (var mb in copy.components.OfType<MonoBehaviour>()) mb.Awaken();
            return copy;
        }

        private static object Remap(object value, List<Transform> from, List<Transform> to)
        {
            if (value is GameObject g) { int i = from.IndexOf(g.transform); return i < 0 ? g : to[i].gameObject; }
            if (value is Component c)
            {
                int i = from.IndexOf(c.transform);
                return i < 0 ? c : to[i].gameObject.components[c.gameObject.components.IndexOf(c)];
            }
            return value;
        }
    }
}
