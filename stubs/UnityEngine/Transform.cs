// Stand-in for Unity's Transform and RectTransform: the parent/child hierarchy, positions and
// the rectangle a UI element fills.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        /// <summary>
        /// Position and localPosition are stored apart and never derived from each other, unlike
        /// Unity, where setting one moves the other through the parent chain.
        /// </summary>
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Transform parent { get => parentTransform; set => SetParent(value); }

        public Transform root => parentTransform == null ? this : parentTransform.root;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        // Scales by localScale and offsets by position; rotations are not modelled.
        public Vector3 TransformPoint(Vector3 point) =>
            position + new Vector3(point.x * localScale.x, point.y * localScale.y, point.z * localScale.z);

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        /// <summary>
        /// worldPositionStays is ignored and nothing is moved; in Unity, true recomputes the local
        /// values so the world pose is kept.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        public int GetSiblingIndex() => parentTransform == null ? 0 : parentTransform.children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(System.Math.Min(index, parentTransform.children.Count), this);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (var part in path.Split('/'))
                if ((at = at.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return at;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var c in children.ToArray())
                foreach (var d in c.SelfAndDescendants()) yield return d;
        }

        internal virtual void CopyFrom(Transform other)
        {
            position = other.position; localPosition = other.localPosition; localScale = other.localScale; rotation = other.rotation;
        }

        // Used when a RectTransform replaces this one on its GameObject.
        internal void TakeOver(Transform old)
        {
            CopyFrom(old);
            var p = old.parentTransform;
            if (p != null) { int i = p.children.IndexOf(old); p.children[i] = this; parentTransform = p; }
            foreach (var c in old.children) { c.parentTransform = this; children.Add(c); }
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// Built from sizeDelta and pivot alone; Unity also adds the parent's size between
        /// anchorMin and anchorMax when they differ.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);

        internal override void CopyFrom(Transform other)
        {
            base.CopyFrom(other);
            if (other is RectTransform r) { anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; }
        }
    }
}
