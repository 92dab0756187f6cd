// Stand-in for Unity's UI and event system: the dropdown and the list it opens, toggles, texts,
// the vertical and grid layout groups with the layout rebuilder, and pointer clicks.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public class UnityEvent<T0>
    {
        private readonly List<Action<T0>> m_calls = new List<Action<T0>>();

        public void AddListener(Action<T0> call) => m_calls.Add(call);

        public void Invoke(T0 arg)
        {
            foreach (Action<T0> call in m_calls.ToList()) call(arg);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
    }

    public class Toggle : MonoBehaviour, IPointerClickHandler
    {
        public bool isOn;
        public readonly UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public void OnPointerClick(PointerEventData eventData)
        {
            isOn = !isOn;
            onValueChanged.Invoke(isOn);
        }
    }

    public class Dropdown : MonoBehaviour
    {
        public class OptionData
        {
            public string text;

            public OptionData(string text)
            {
                this.text = text;
            }
        }

        public class DropdownEvent : UnityEvent<int> { }

        // This is the height of a row in the opened list.
        private const float RowHeight = 36f;

        private int m_value;

        public List<OptionData> options = new List<OptionData>();
        public readonly DropdownEvent onValueChanged = new DropdownEvent();

        public int value
        {
            get => m_value;
            set
            {
                if (value == m_value || options.Count == 0) return;
                m_value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetValueWithoutNotify(int input) => m_value = input;

        // Opens the list as a child "Dropdown List" with one row per option, its top at the
        // button's bottom; a click on a row selects that option and closes the list.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Show()
        {
            if (transform.Find("Dropdown List") != null) return;
            var button = (RectTransform)transform;
            var list = (RectTransform)new GameObject("Dropdown List", typeof(RectTransform)).transform;
            list.SetParent(button, false);
            list.pivot = new Vector2(0f, 1f);
            var group = list.gameObject.AddComponent<VerticalLayoutGroup>();
            group.padding = new RectOffset(4, 4, 4, 4);
            group.spacing = 2f;
            for (int i = 0; i < options.Count; i++)
            {
                int index = i;
                var row = (RectTransform)new GameObject("Item " + i + ": " + options[i].text, typeof(RectTransform)).transform;
                row.SetParent(list, false);
                row.sizeDelta = new Vector2(0f, RowHeight);
                Toggle toggle = row.gameObject.AddComponent<Toggle>();
                toggle.isOn = i == m_value;
                toggle.onValueChanged.AddListener(on =>
                {
                    value = index;
                    Hide();
                });
                var label = new GameObject("Item Label", typeof(RectTransform));
                label.transform.SetParent(row, false);
                label.AddComponent<Text>().text = options[i].text;
            }
            list.sizeDelta = new Vector2(button.rect.width,
                group.padding.vertical + options.Count * (RowHeight + group.spacing) - group.spacing);
            list.position = button.position + new Vector3(button.rect.xMin, button.rect.yMin, 0f);
            LayoutRebuilder.ForceRebuildLayoutImmediate(list);
        }

        public void Hide()
        {
            Transform list = transform.Find("Dropdown List");
            if (list != null) Destroy(list.gameObject);
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public abstract class LayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment;
    }

    public class VerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
    }

    // The stand-in lays a grid out only as the plug-in sets it: from the upper left, column by
    // column, in constraintCount columns.
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Corner { UpperLeft }
        public enum Axis { Vertical }
        public enum Constraint { FixedColumnCount }

        public Vector2 cellSize;
        public Vector2 spacing;
        public Corner startCorner;
        public Axis startAxis;
        public Constraint constraint;
        public int constraintCount;
    }

    public static class LayoutRebuilder
    {
        // Places the active children of a rectangle that has a layout group, leaving the
        // rectangle's own size as it is: a vertical group stacks them from the top at their own
        // heights, as wide as it is inside its padding; a grid fills its columns one after
        // another from the upper left, in cells of its cell size.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            List<RectTransform> rows = layoutRoot.Cast<Transform>().Where(t => t.gameObject.activeSelf)
                .Cast<RectTransform>().ToList();
            Rect box = layoutRoot.rect;
            var vertical = layoutRoot.GetComponent<VerticalLayoutGroup>();
            var grid = layoutRoot.GetComponent<GridLayoutGroup>();
            if (vertical != null)
            {
                float top = box.yMax - vertical.padding.top;
                foreach (RectTransform row in rows)
                {
                    row.sizeDelta = new Vector2(box.width - vertical.padding.horizontal, row.sizeDelta.y);
                    Place(row, box.xMin + vertical.padding.left, top);
                    top -= row.sizeDelta.y + vertical.spacing;
                }
            }
            else if (grid != null)
            {
                int perColumn = Mathf.CeilToInt((float)rows.Count / grid.constraintCount);
                for (int i = 0; i < rows.Count; i++)
                {
                    rows[i].sizeDelta = grid.cellSize;
                    Place(rows[i], box.xMin + grid.padding.left + i / perColumn * (grid.cellSize.x + grid.spacing.x),
                        box.yMax - grid.padding.top - i % perColumn * (grid.cellSize.y + grid.spacing.y));
                }
            }
        }

        // Puts a child's upper left corner at a point of its parent's rectangle.
        private static void Place(RectTransform child, float left, float top)
        {
            Rect r = child.rect;
            child.localPosition = new Vector3(left - r.xMin, top - r.yMax, 0f);
        }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }

    public interface IPointerClickHandler : IEventSystemHandler
    {
        void OnPointerClick(PointerEventData eventData);
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }
    }

    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } =
            (handler, eventData) => handler.OnPointerClick((PointerEventData)eventData);

        // Calls the target's active handlers of that kind; false when it has none.
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor)
            where T : IEventSystemHandler
        {
            T[] handlers = target.GetComponents<T>()
                .Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToArray();
            foreach (T handler in handlers) functor(handler, eventData);
            return handlers.Length > 0;
        }
    }
}
