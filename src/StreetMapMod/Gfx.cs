using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace StreetMapMod
{
    internal static class Gfx
    {
        private static Sprite _disc, _ring, _arrow, _pin, _dot;

        public static Sprite Disc  => _disc  ?? (_disc  = Make(128, (x, y) => Edge(Dist(x, y), 0.98f)));
        /// <summary>
        /// A full disc minus a disc of radius 0.93 leaves a band about 9 pixels wide at 256.
        /// </summary>
        public static Sprite Ring  => _ring  ?? (_ring  = Make(256, (x, y) => { var d = Dist(x, y); return Edge(d, 1f) * (1f - Edge(d, 0.93f)); }));
        public static Sprite Dot   => _dot   ?? (_dot   = Make(32,  (x, y) => Edge(Dist(x, y), 0.9f)));

        // An arrow pointing up.
        public static Sprite Arrow => _arrow ?? (_arrow = Make(64, (x, y) =>
        {
            // Triangle, with a notch cut out of its base.
            if (y < -0.85f || y > 0.95f) return 0f;
            if (Mathf.Abs(x) > (0.95f - y) * 0.42f) return 0f;
            // The side slope reaches half-width 0.76 at y = -0.85, so the notch spans the whole
            // base. At x = 0 the base rises to -0.4.
            return y >= -0.85f + (1f - Mathf.Abs(x) / 0.76f) * 0.45f ? 1f : 0f;
        }));

        // Teardrop pin for the map, tip at the bottom, with a dark hole in its head.
        public static Sprite Pin => _pin ?? (_pin = Make(64, (x, y) =>
        {
            // Centre of the head.
            float cy = 0.35f, r = 0.6f;
            float d = Mathf.Sqrt(x * x + (y - cy) * (y - cy));
            // The hole has radius 0.6 * 0.38 = 0.228 around the head centre.
            if (d < r) return d < r * 0.38f ? 0.5f : 1f; // the 0.5 punches the hole
            // Taper below to a point.
            if (y < cy && Mathf.Abs(x) < ((y + 1f) / (cy + 1f)) * r * 0.85f) return 1f;
            return 0f;
        }));

        static float Dist(float x, float y) => Mathf.Sqrt(x * x + y * y);
        /// <summary>
        /// This gives a soft edge: alpha is 1 inside r - 0.0125 and 0 beyond r + 0.0125. The ramp
        /// is 0.025 wide in the -1..1 square, under two pixels on the 128-pixel disc.
        /// </summary>
        static float Edge(float d, float r) => Mathf.Clamp01((r - d) * 40f + 0.5f);

        private static Sprite Make(int n, Func<float, float, float> alpha)
        {
            var pixels = new Color32[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Pixel centres are mapped to -1..1 with v growing upward, row 0 being the bottom
                // row. For n = 32, pixel 0 gives -0.96875.
                float u = (x + .5f) / n * 2 - 1, v = (y + .5f) / n * 2 - 1;
                float a = Mathf.Clamp01(alpha(u, v));
                // 0.5 is the punch value for holes in pins: tagged by exact value, never by hue.
                pixels[y * n + x] = Mathf.Approximately(a, 0.5f)
                    ? new Color32(40, 40, 40, 255)
                    : new Color32(255, 255, 255, (byte)(a * 255));
            }
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels32(new Il2CppStructArray<Color32>(pixels));
            tex.Apply();
            // Only static fields hold these, and Unity cannot see them. Without this flag, an
            // unused-asset sweep could destroy the cached texture.
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            var s = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
            s.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return s;
        }

        // ---------------------------------------------------------------------
        // The app icon: a folded map in teal and khaki, with a road, a lake,
        // a park and a red pin. Drawn from simple shapes so the mod has no
        // asset file to lose.

        private static Sprite _icon;

        public static Sprite AppIcon()
        {
            if (_icon != null) return _icon;
            const int n = 128;
            var px = new Color32[n * n];
            var forest = new Color(0.16f, 0.36f, 0.42f);        // around the map - dark teal
            var khaki  = new Color(0.93f, 0.9f, 0.82f);         // the map
            var gold   = new Color(0.98f, 0.8f, 0.35f);         // the road
            var green  = new Color(0.55f, 0.75f, 0.45f);
            var lake   = new Color(0.45f, 0.7f, 0.9f);
            var pin    = new Color(0.9f, 0.2f, 0.18f);
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Squircle masking: no hard square corners.
                float ex = Mathf.Max(0, Mathf.Max(14 - x, x - (n - 15)));
                float ey = Mathf.Max(0, Mathf.Max(14 - y, y - (n - 15)));
                // Corners are rounded with radius 14. Pixel (0, 0) is 14 out on both axes, and 392
                // > 196, so it is transparent.
                if (ex * ex + ey * ey > 14 * 14) { px[y * n + x] = new Color32(0, 0, 0, 0); continue; }

                Color c = forest;
                int mx = x - 20, my = y - 22, mw = 89, mh = 83;

                // The map itself, with a shaded middle panel.
                if (mx >= 0 && mx < mw && my >= 0 && my < mh)
                {
                    c = khaki;
                    // mx from 30 to 59, so the shaded panel covers x 50 to 79.
                    if (mx / 30 == 1) c *= 0.9f;                // the middle panel is shadowed by the folds
                    // Scaling a Color scales its alpha too, so alpha is set back to 1.
                    c.a = 1;
                    // The lake and park are painted before the roads, so the roads cross over
                    // them.
                    if (x < 46 && y < 50) c = lake;             // a lake in one corner
                    if (x > 78 && y > 76) c = green;            // a park in the other
                    // A road, to say what it is.
                    if (Mathf.Abs(y - 64 - (x - 64) * 0.35f) < 4) c = gold;
                    if (Mathf.Abs(x - 70) < 3.5f) c = gold;
                }

                // The pin: a red head with a white centre, tapering down to its tip.
                float dx = x - 80, dy = y - 78;
                // The pin is painted after the map, so it always lies on top. Its head centre is
                // (80, 78) with radius 13.
                if (dx * dx + dy * dy < 13 * 13) c = dx * dx + dy * dy < 4.5f * 4.5f ? Color.white : pin;
                // The tip is at y = 54 and widens to half-width 9 where it meets the head.
                if (y >= 54 && y < 78 && Mathf.Abs(dx) < (float)(y - 54) / 24 * 9) c = pin;

                px[y * n + x] = c;
            }
            var tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.SetPixels32(new Il2CppStructArray<Color32>(px));
            tex.Apply();
            tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
            _icon = Sprite.Create(tex, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
            _icon.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return _icon;
        }

        // ---------------------------------------------------------------------

        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name);
            // Passing false keeps the local position and scale as set, not the world ones.
            go.transform.SetParent(parent, false);
            return go.AddComponent<RectTransform>();
        }

        public static Image Img(string name, Transform parent, Sprite s, Color c, float size = 0f)
        {
            var rt = Rect(name, parent);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(size, size);
            var img = rt.gameObject.AddComponent<Image>();
            img.sprite = s;
            img.color = c;
            // The image is not a raycast target, so it never swallows clicks meant for elements
            // beneath.
            img.raycastTarget = false;
            return img;
        }

        public static void Fill(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }
    }

}
