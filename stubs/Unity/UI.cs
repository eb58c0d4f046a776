// Stand-in for Unity's UI (UnityEngine.UI) and UnityEvent: components that hold what the code sets. Nothing is
// drawn and no layout group is laid out; a ScrollRect drags its content with the left mouse button.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        /// <summary>
        /// AddComponent in this stub does not add a RectTransform the way Unity does for UI
        /// graphics, so this cast throws unless a RectTransform was added to the object first.
        /// </summary>
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic { public Sprite sprite { get; set; } }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
    }

    public class Mask : Behaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : Behaviour { }

    public class Shadow : Behaviour
    {
        public Vector2 effectDistance { get; set; } = new(1, -1);
        public Color effectColor { get; set; } = new(0, 0, 0, 0.5f);
    }

    public class Outline : Shadow { }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : Behaviour { }
    public class Selectable : Behaviour { }
    /// <summary>
    /// Nothing in this stub turns mouse input into clicks, unlike Unity's event system, so onClick
    /// listeners run only when code calls Invoke.
    /// </summary>
    public class Button : Selectable { public UnityEvent onClick { get; } = new(); }

    public class LayoutElement : Behaviour
    {
        public float preferredHeight { get; set; } = -1;
        public float minHeight { get; set; } = -1;
    }

    public class VerticalLayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new(0, 0, 0, 0);
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childForceExpandWidth { get; set; }
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        public float scrollSensitivity { get; set; } = 1;
        public Vector2 velocity { get; set; }

        bool _dragging;
        Vector2 _from, _startPos;

        // The runner calls this once a frame, before the mods' updates.
        internal static void DragAll()
        {
            foreach (var s in FindObjectsOfType<ScrollRect>()) s.Drag();
        }

        /// <summary>
        /// Only content, viewport, horizontal, vertical and Clamped take effect here. Elastic moves
        /// like Unrestricted, the wheel does not scroll, and inertia, decelerationRate,
        /// scrollSensitivity and velocity are stored but never used, all unlike Unity.
        /// </summary>
        void Drag()
        {
            if (content == null || !isActiveAndEnabled) return;
            var view = viewport != null ? viewport : (RectTransform)transform;
            Vector2 mouse = view.InverseTransformPoint(Input.mousePosition);
            if (Input.GetMouseButtonDown(0))
            {
                _dragging = RectTransformUtility.RectangleContainsScreenPoint(view, Input.mousePosition, null);
                _from = mouse; _startPos = content.anchoredPosition;
            }
            if (!Input.GetMouseButton(0)) _dragging = false;
            if (!_dragging) return;
            var d = mouse - _from;
            content.anchoredPosition = _startPos + new Vector2(horizontal ? d.x : 0, vertical ? d.y : 0);
            if (movementType == MovementType.Clamped) Clamp(view);
        }

        // Keeps the content over the whole viewport, where it is large enough to.
        void Clamp(RectTransform view)
        {
            var c = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(4);
            content.GetWorldCorners(c);
            Vector2 lo = view.InverseTransformPoint(c[0]), hi = view.InverseTransformPoint(c[2]);
            var r = view.rect;
            content.anchoredPosition += new Vector2(Shift(lo.x, hi.x, r.x, r.x + r.width), Shift(lo.y, hi.y, r.y, r.y + r.height));
        }

        static float Shift(float lo, float hi, float min, float max)
            => lo > min ? min - lo : hi < max ? Math.Min(max - hi, min - lo) : 0;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    // The same mouse as the legacy Input.
    public sealed class Mouse
    {
        public static Mouse current { get; } = new();
        public Vector2Control position { get; } = new(() => Input.mousePosition);
        public Vector2Control scroll { get; } = new(() => Input.mouseScrollDelta * 120f);
        public ButtonControl leftButton { get; } = new(0);
        public ButtonControl rightButton { get; } = new(1);
        public ButtonControl middleButton { get; } = new(2);
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class Vector2Control
    {
        readonly Func<Vector2> _read;
        internal Vector2Control(Func<Vector2> read) => _read = read;
        public Vector2 ReadValue() => _read();
    }

    public sealed class ButtonControl
    {
        readonly int _button;
        internal ButtonControl(int button) => _button = button;
        public bool wasPressedThisFrame => Input.GetMouseButtonDown(_button);
        public bool isPressed => Input.GetMouseButton(_button);
    }
}
