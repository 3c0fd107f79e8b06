// Stand-in for Unity's UI layout (UnityEngine.UI): a layout group that places its children in a
// row, an element that opts out of it, and the rebuild that lays a group out at once.
using UnityEngine;

namespace UnityEngine.UI
{
    public abstract class LayoutGroup : MonoBehaviour
    {
        internal abstract void SetLayout();
    }

    // Its active children side by side from the left, spacing apart, except those that ignore layout.
    public class HorizontalLayoutGroup : LayoutGroup
    {
        public float spacing;

        internal override void SetLayout()
        {
            float x = 0f;
            foreach (Transform child in transform)
            {
                var element = child.GetComponent<LayoutElement>();
                if (!(child is RectTransform rect) || !child.gameObject.activeSelf || (element != null && element.ignoreLayout)) continue;
                rect.anchoredPosition = new Vector2(x, 0f);
                x += rect.sizeDelta.x + spacing;
            }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }

    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            foreach (var group in layoutRoot.GetComponents<LayoutGroup>()) group.SetLayout();
        }
    }
}
