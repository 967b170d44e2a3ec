// Stand-in for Unity's UI: RectTransform geometry, Canvas, CanvasGroup, Screen,
// UnityEngine.UI components that keep their values (no layout is computed, nothing
// is drawn), UnityEvent, and the EventSystem's selection.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    // Anchors, pivot, anchoredPosition and sizeDelta are the stored layout. localPosition
    // follows from them and the parent's rect when the world corners are asked for.
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        // The pivot's position relative to the point of the anchor area at the pivot.
        public Vector2 anchoredPosition { get; set; }

        // The rect's size minus the anchor area's size.
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        // Lower-left corner relative to the lower-left anchor.
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - pivot.x * sizeDelta.x, anchoredPosition.y - pivot.y * sizeDelta.y);
            set => SetOffsets(value, offsetMax);
        }

        // Upper-right corner relative to the upper-right anchor.
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + (1f - pivot.x) * sizeDelta.x, anchoredPosition.y + (1f - pivot.y) * sizeDelta.y);
            set => SetOffsets(offsetMin, value);
        }

        // In local space, relative to the pivot. A RectTransform without a RectTransform
        // parent is sized by sizeDelta alone.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parentRef is RectTransform parent)
                {
                    Rect p = parent.rect;
                    size.x += (anchorMax.x - anchorMin.x) * p.width;
                    size.y += (anchorMax.y - anchorMin.y) * p.height;
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in world space.
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Place();
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        // Adds a RectTransform in place of the plain Transform (as Unity's RequireComponent does).
        internal static void Require(GameObject go)
        {
            if (!(go.transform is RectTransform))
            {
                go.AddComponent(typeof(RectTransform));
            }
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = new Vector2(min.x + pivot.x * sizeDelta.x, min.y + pivot.y * sizeDelta.y);
        }

        // Sets localPosition from the layout, for this transform and its RectTransform parents.
        private void Place()
        {
            Vector2 reference = Vector2.zero;
            if (parentRef is RectTransform parent)
            {
                parent.Place();
                // The point of the parent's rect that anchoredPosition is measured from.
                Rect p = parent.rect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                float ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                reference = new Vector2(p.x + ax * p.width, p.y + ay * p.height);
            }
            localPosition = new Vector3(reference.x + anchoredPosition.x, reference.y + anchoredPosition.y, localPosition.z);
        }
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas()
        {
            RectTransform.Require(gameObject);
        }

        // The top-most Canvas among this one's ancestors, itself included.
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    Canvas c = t.GetComponent<Canvas>();
                    if (c != null)
                    {
                        top = c;
                    }
                }
                return top;
            }
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    // The host may set the size; 1920×1080 by default.
    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    [System.Serializable]
    public class RectOffset
    {
        public int left;
        public int right;
        public int top;
        public int bottom;

        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public enum TextAnchor
    {
        UpperCenter,
        MiddleCenter
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    // Runtime listeners, run in the order they were added.
    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        // Listeners added while running wait for the next Invoke.
        public void Invoke()
        {
            foreach (UnityAction call in _listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Graphic()
        {
            RectTransform.Require(gameObject);
        }

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type
        {
            Simple,
            Sliced
    }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public bool preserveAspect { get; set; }
    }

    public class Button : MonoBehaviour
    {
        // Not copied by Instantiate: a copy starts with no runtime listeners, as in Unity.
        [Structural]
        private ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick
        {
            get => _onClick;
            set => _onClick = value;
        }

    }

    public class Outline : MonoBehaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    // The settings shared by both layout groups; they are only kept.
    public abstract class HorizontalOrVerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode
        {
            Unconstrained,
            PreferredSize
    }

        public FitMode horizontalFit { get; set; } = FitMode.Unconstrained;
        public FitMode verticalFit { get; set; } = FitMode.Unconstrained;
    }

    // -1 means "not set", as in Unity.
    public class LayoutElement : MonoBehaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    // No layout is computed: both calls do nothing.
    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect)
        {
        }

        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        // The last one to wake.
        public static EventSystem current { get; private set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void Awake() => current = this;
    }
}
