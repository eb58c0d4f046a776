// Stand-in for Unity (UnityEngine): RectTransform layout on a 1920x1080 screen, canvases, cameras, time and
// the legacy Input, which the game runner sets each frame.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        // A RectTransform with no parent RectTransform lies on the screen (an overlay canvas at scale 1).
        internal static readonly Rect Screen = new(0, 0, 1920, 1080);

        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 sizeDelta = new(100, 100), anchoredPosition;

        Rect ParentRect => Parent is RectTransform p ? p.rect : Screen;

        public Rect rect
        {
            get
            {
                var size = ParentRect.size * (anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // The pivot sits at the anchors' reference point plus anchoredPosition.
        internal override Vector3 Origin
        {
            get
            {
                var p = ParentRect;
                var a = anchorMin + (anchorMax - anchorMin) * pivot;
                return new Vector3(p.x + p.width * a.x + anchoredPosition.x, p.y + p.height * a.y + anchoredPosition.y, LocalPosition.z);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set { var d = value - offsetMin; sizeDelta -= d; anchoredPosition += d * (Vector2.one - pivot); }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
            set { var d = value - offsetMax; sizeDelta += d; anchoredPosition += d * pivot; }
        }

        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.x, r.y, 0));
            corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
            corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
            corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                var top = this;
                for (var t = transform.parent; t is not null; t = t.parent)
                    if (t.GetComponent<Canvas>() is { } c) top = c;
                return top;
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Unity returns the first enabled camera tagged MainCamera, while this stub returns the
        /// first camera on any active object and ignores tags and enabled.
        /// </summary>
        public static Camera main => Object.FindObjectOfType<Camera>();
    }

    public static class RectTransformUtility
    {
        // Overlay canvases only: the camera is null and world points are screen points.
        public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 screen, Camera cam)
        {
            ScreenPointToLocalPointInRectangle(rt, screen, cam, out var p);
            var r = rt.rect;
            return p.x >= r.x && p.x <= r.x + r.width && p.y >= r.y && p.y <= r.y + r.height;
        }

        /// <summary>
        /// The camera argument is ignored and the result is always true here, whereas Unity, given
        /// a camera, projects the point through it and returns false when the point misses the
        /// rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rt, Vector2 screen, Camera cam, out Vector2 local)
        {
            local = rt.InverseTransformPoint(screen);
            return true;
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Minus, Equals, Plus, Comma, Period, Slash,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        KeypadPlus, KeypadMinus, UpArrow, DownArrow, LeftArrow, RightArrow, LeftShift, LeftControl, Home, End,
        PageUp, PageDown, Insert, Delete,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Down = new(), Held = new();
        internal static readonly bool[] MouseWentDown = new bool[3], MouseHeld = new bool[3];
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetMouseButtonDown(int button) => MouseWentDown[button];
        public static bool GetMouseButton(int button) => MouseHeld[button];
        public static Vector3 mousePosition { get; internal set; }
        public static Vector2 mouseScrollDelta { get; internal set; }
    }
}
