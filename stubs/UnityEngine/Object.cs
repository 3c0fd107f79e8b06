// Stand-in for Unity's engine (UnityEngine.CoreModule): objects, GameObjects and components, with
// only the members the add-on, the game stand-in and the mod stand-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => id;

        /// <summary>
        /// Destroys at once through DestroyImmediate, unlike Unity, where Destroy waits until the
        /// end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>
        /// The delay t is ignored and the object goes at once; Unity destroys it only after t
        /// seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (var c in go.components.Skip(1).Reverse().ToArray()) DestroyImmediate(c);
                go.transform.SetParent(null);
                go.destroyed = go.transform.destroyed = true;
                GameObject.all.Remove(go);
                return;
            }
            if (obj is Component component)
            {
                if (component is MonoBehaviour mb) mb.Disable();
                obj.destroyed = true;
                if (component is MonoBehaviour b) b.Invoke("OnDestroy");
                component.gameObject.components.Remove(component);
                return;
            }
            obj.destroyed = true;
        }

        /// <summary>
        /// Empty body: Unity keeps the target when a new scene loads, while this stub does nothing
        /// with it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var copy = Instantiate(original);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetParent(parent);
            return copy;
        }

        // Clones the whole GameObject of a component or GameObject, children included; a
        // component's copy is the matching component of the copied GameObject. A destroyed
        // original counts as null, as in Unity.
        public static Object Instantiate(Object original)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return go.Clone(null);
            if (original is Component c)
            {
                var copy = c.gameObject.Clone(null);
                return copy.components[c.gameObject.components.IndexOf(c)];
            }
            var o = (Object)original.MemberwiseClone();
            o.name = original.name + "(Clone)";
            return o;
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();

        public static Object[] FindObjectsOfType(Type type) =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components)
                .Where(c => type.IsInstanceOfType(c) && !(c is Behaviour b && !b.enabled)).Cast<Object>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
