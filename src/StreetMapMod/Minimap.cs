using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using S1API.UI;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI;

namespace StreetMapMod;

// A little round map in the corner of the screen.
// Yellow arrow, you. Red "N", north. Red pin, your waypoint.
internal static class Minimap
{
    // place → its icon on the minimap, made once, kept while you're near it
    private sealed class Icon { public RectTransform Rt; public float Made; public bool Copied; }
    private static readonly Dictionary<MapData.Place, Icon> PlaceIcons = new();
    private static readonly List<Image> CopMarks = new();   // police dots
    private static readonly List<Image> RouteDots = new();  // the dotted walking route

    private static GameObject _root;
    private static Canvas _canvas;
    private static RectTransform _frame;     // the round border, roughly fixed
    private static RectTransform _mask;      // round mask; clips the map when the frame turns
    private static RectTransform _map;       // image of the town
    private static RectTransform _marks;     // places, pin + police, inside the round mask
    private static RectTransform _north;
    private static RawImage _mapImg;
    private static Image _arrow;
    private static Image _pin;
    private static Image _pinEdge;
    private static Text _area;
    private static Text _dist;
    private static bool _hidden;

    /// <summary>
    /// A missing setting falls back to 260, and values outside 140 to 520 are pulled in, so 900
    /// draws at 520.
    /// </summary>
    private static float Size => Mathf.Clamp(StreetMapCore.Size?.Value ?? 260f, 140f, 520f);

    public static void Toggle()
    {
        if (StreetMapCore.Show == null) return;
        StreetMapCore.Show.Value = !StreetMapCore.Show.Value;
        MelonLoader.MelonPreferences.Save();
    }

    // f < 1 zooms in (shows less of the town), f > 1 zooms out
    public static void Zoom(float f)
    {
        if (StreetMapCore.Range == null) return;
        // The zoom multiplies, so each step changes the range by the same share. It stays within
        // 60 to 700 metres, the same clamp Draw uses.
        StreetMapCore.Range.Value = Mathf.Clamp(StreetMapCore.Range.Value * f, 60f, 700f);
    }

    private static bool Build()
    {
        // Once built this returns true straight away. Until MapData is ready it returns false, and
        // LateUpdate tries again on the next visible frame.
        if (_root != null) return true;
        if (!MapData.Ready) return false;

        // Sit it on the game's own screen when we can get at it.
        Transform layer = null;
        // Any failure reading the game's HUD leaves layer null, and we fall back to our own
        // canvas.
        try
        {
            var hud = HUD.Instance;
            if (hud != null && hud.canvas != null) layer = hud.canvas.transform;
        }
        catch { }

        _root = new GameObject("SM_Minimap");
        if (layer != null)
        {
            _root.transform.SetParent(layer, false);
        }
        else
        {
            // fallback: build our own screen layer
            UnityEngine.Object.DontDestroyOnLoad(_root);
            _canvas = _root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 5;
            var cs = _root.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // With a 1080-high reference and match 1, Size counts pixels on a 1080p-tall screen,
            // as the setting promises.
            cs.referenceResolution = new Vector2(1920f, 1080f);
            cs.matchWidthOrHeight = 1f;
        }
        // The root fills its parent, so the frame's corner anchors land on the screen corners.
        Gfx.Fill(_root.GetComponent<RectTransform>() ?? _root.AddComponent<RectTransform>());

        // frame — fit in the size we were given
        _frame = Gfx.Rect("Frame", _root.transform);

        var back = Gfx.Img("Back", _frame, Gfx.Disc, new Color(0.08f, 0.10f, 0.12f, 0.90f));
        Gfx.Fill(back.rectTransform);

        // round mask so the map never pokes out
        _mask = Gfx.Rect("Mask", _frame);
        Gfx.Fill(_mask);
        var maskGo = _mask.gameObject;
        var disc = maskGo.AddComponent<Image>();
        disc.sprite = Gfx.Disc;
        disc.raycastTarget = false;
        // The disc only shapes the clip and is not drawn itself. The Back image gives the colour
        // underneath.
        maskGo.AddComponent<Mask>().showMaskGraphic = false;

        // the map, sized in real pixels
        _map = Gfx.Rect("Map", _mask);
        // Anchored at the centre, so a zero anchoredPosition puts the pivot, which is your spot,
        // in the middle.
        _map.anchorMin = _map.anchorMax = new Vector2(0.5f, 0.5f);
        _mapImg = _map.gameObject.AddComponent<RawImage>();
        _mapImg.texture = MapData.Tex;
        _mapImg.uvRect = MapData.TexUv;
        _mapImg.raycastTarget = false;

        // pin and police markers: inside the mask, over the map
        _marks = Gfx.Rect("Marks", _mask);
        Gfx.Fill(_marks);

        // the ring on top
        var ring = Gfx.Img("Ring", _frame, Gfx.Ring, new Color(0.93f, 0.90f, 0.82f, 0.95f));
        Gfx.Fill(ring.rectTransform);
        ring.rectTransform.offsetMin = new Vector2(-3f, -3f);
        ring.rectTransform.offsetMax = new Vector2(3f, 3f);

        // you: a sharp yellow arrowhead in the middle
        _arrow = Gfx.Img("You", _frame, Gfx.Arrow, new Color(1f, 0.85f, 0.30f), 26f);
        var arrowShadow = _arrow.gameObject.AddComponent<Shadow>();
        arrowShadow.effectDistance = new Vector2(1.5f, -1.5f);

        // the "N", on the rim where north lies
        _north = Gfx.Rect("North", _frame);
        _north.sizeDelta = new Vector2(26f, 26f);
        Gfx.Img("Bg", _north, Gfx.Disc, new Color(0.75f, 0.15f, 0.12f), 24f);
        var nTxt = UIFactory.Text("N", "N", _north, 15, TextAnchor.MiddleCenter, FontStyle.Bold);
        Gfx.Fill(nTxt.rectTransform);
        nTxt.color = Color.white;
        nTxt.raycastTarget = false;

        // the waypoint: a red pin, pivot on the point
        _pin = Gfx.Img("Pin", _marks, Gfx.Pin, new Color(1f, 0.30f, 0.25f), 26f);
        // The pivot sits 10% up from the bottom, so the tip of the pin, not its middle, lands on
        // the waypoint.
        _pin.rectTransform.pivot = new Vector2(0.5f, 0.10f);
        // pointing at a waypoint off the screen: an arrow on the rim
        _pinEdge = Gfx.Img("PinEdge", _frame, Gfx.Arrow, new Color(1f, 0.30f, 0.25f), 20f);

        // where you are, under the map
        _area = UIFactory.Text("Area", "", _frame, 16, TextAnchor.UpperCenter, FontStyle.Bold);
        var aRt = _area.rectTransform;
        aRt.anchorMin = new Vector2(0f, 0f);
        aRt.anchorMax = new Vector2(1f, 0f);
        aRt.pivot = new Vector2(0.5f, 1f);
        // The anchors stretch across the frame, so this is 80 px wider than the frame: 340 px on a
        // 260 px map. The top pivot hangs it 6 px below the bottom edge.
        aRt.sizeDelta = new Vector2(80f, 24f);
        aRt.anchoredPosition = new Vector2(0f, -6f);
        _area.color = Color.white;
        _area.raycastTarget = false;
        var aOut = _area.gameObject.AddComponent<Outline>();
        aOut.effectColor = new Color(0f, 0f, 0f, 0.85f);

        // distance to the waypoint
        _dist = UIFactory.Text("Dist", "", _frame, 14, TextAnchor.UpperCenter, FontStyle.Bold);
        var dRt = _dist.rectTransform;
        dRt.anchorMin = new Vector2(0f, 0f);
        dRt.anchorMax = new Vector2(1f, 0f);
        dRt.pivot = new Vector2(0.5f, 1f);
        dRt.sizeDelta = new Vector2(120f, 22f);
        dRt.anchoredPosition = new Vector2(0f, -28f);
        _dist.color = new Color(1f, 0.55f, 0.50f);
        _dist.raycastTarget = false;
        var dOut = _dist.gameObject.AddComponent<Outline>();
        dOut.effectColor = new Color(0f, 0f, 0f, 0.85f);

        Core.Log.Msg(layer != null ? "Street Map: minimap on." : "Street Map: minimap on (own screen layer).");
        return true;
    }

    /// <summary>
    /// Pool rule: call with i = 0, 1, 2… each frame, then HideFrom(pool, n). Images are made on
    /// demand, reused, and never removed here.
    /// </summary>
    private static Image Mark(List<Image> pool, int i, Sprite s, float size)
    {
        while (pool.Count <= i) pool.Add(Gfx.Img("M", _marks, s, Color.white, size));
        var img = pool[i];
        if (img.sprite != s) img.sprite = s;
        img.rectTransform.sizeDelta = new Vector2(size, size);
        if (!img.gameObject.activeSelf) img.gameObject.SetActive(true);
        return img;
    }

    // turn off the pooled dots we didn't use this frame
    private static void HideFrom(List<Image> pool, int i)
    {
        // Only toggles what's needed, so idle dots cost no SetActive call each frame.
        for (; i < pool.Count; i++) if (pool[i].gameObject.activeSelf) pool[i].gameObject.SetActive(false);
    }

    // The minimap shows when you're playing, and gets out of the way while a
    // menu is open or you're asleep.
    private static bool Visible(Player me)
    {
        // If the setting isn't made yet, the map counts as on.
        if (!(StreetMapCore.Show?.Value ?? true)) return false;
        if (!ElleFen.FortifyApi.InGame || me == null) return false;
        // If the camera or sleep state can't be read, the map stays shown.
        try
        {
            var cam = PlayerSingleton<PlayerCamera>.Instance;
            if (cam != null && cam.ActiveUIElementCount > 0) return false; // a menu is open
            if (me.IsSleeping) return false;
        }
        catch { }
        return true;
    }

    public static void LateUpdate()
    {
        var me = Player.Local;
        // Build is only tried while the map would show. If nothing is built yet, there is nothing
        // to hide.
        var show = Visible(me) && Build();
        if (_root == null) return;

        if (!show)
        {
            // _hidden keeps SetActive from being called every frame.
            if (!_hidden) { _root.SetActive(false); _hidden = true; }
            return;
        }
        if (_hidden) { _root.SetActive(true); _hidden = false; }

        // A failing Draw only logs on frames that are a multiple of 600, about every 10 s at 60
        // fps. Failures on other frames pass silently.
        try { Draw(me); }
        catch (Exception e) { if (Time.frameCount % 600 == 0) Core.Log.Warning("Minimap: " + e.Message); }
    }

    private static void Draw(Player me)
    {
        // size and corner, chosen in the mod's own settings
        float s = Size;
        float r = s * 0.5f;
        // Case doesn't matter. Anything without "left" goes right and anything without "bottom"
        // goes top, so an unknown value gives the top right.
        string c = (StreetMapCore.Corner?.Value ?? "TopRight").ToLowerInvariant();
        bool right = !c.Contains("left");
        bool bottom = c.Contains("bottom");
        _frame.anchorMin = _frame.anchorMax =
            new Vector2(right ? 1f : 0f, bottom ? 0f : 1f);
        _frame.pivot = new Vector2(right ? 1f : 0f, bottom ? 0f : 1f);
        _frame.sizeDelta = new Vector2(s, s);
        // pin to the inside corner; nudge so it clears the phone / default UI
        _frame.anchoredPosition = new Vector2(right ? -28f : 28f, bottom ? 150f : -78f);

        var cam = Camera.main;
        var pos = me.transform.position;
        var look = cam != null ? cam.transform.forward : me.transform.forward;
        // Flatten the look. Looking straight up or down leaves almost nothing, so world forward
        // stands in.
        look.y = 0f;
        if (look.sqrMagnitude < 0.0001f) look = Vector3.forward;

        float range = Mathf.Clamp(StreetMapCore.Range?.Value ?? 180f, 60f, 700f);
        // Screen pixels per texture pixel. For example, s 260, range 180 m, 1800 m across and 1024
        // px gives 2.54, so the map is about 2600 px wide and 180 m spans the 260 px. Max(1)
        // guards a zero-width texture.
        float sc = s / range * MapData.MetersAcross / Mathf.Max(1f, MapData.TexPx.x);
        var mapSize = MapData.TexPx * sc;
        var selfUv = MapData.Uv(pos);

        // map: a square at real scale, pivot on you, masked round
        _map.sizeDelta = mapSize;
        // With the pivot on your UV and a zero position, your spot is the frame centre, and the
        // map turns about you.
        _map.pivot = selfUv;
        _map.anchoredPosition = Vector2.zero;

        // angle you're facing on the screen (0 = straight up)
        var dir = MapData.Dir(look);
        // Counterclockwise, 0 = east, 90 = north.
        float face = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg;     // 0 = east
        bool facing = StreetMapCore.HeadingUp?.Value ?? true;
        // Facing north (90) gives 0. Facing east (0) gives 90, which turns the map a quarter
        // counterclockwise so east points up.
        float frameAng = facing ? (90f - face) : 0f;                 // map turns the other way when you face up
        _map.localEulerAngles = new Vector3(0f, 0f, frameAng);       // rotate the whole map img
        // the yellow arrow IS you, so when facing up it points straight up and the
        // map turns under it. When facing up off, north is up instead and the arrow turns.
        _arrow.rectTransform.localEulerAngles = new Vector3(0f, 0f, facing ? 0f : face - 90f);

        // point in the map image -> forward square
        var q = Quaternion.Euler(0f, 0f, frameAng);
        // The UV offset times the map size gives pixels from the centre, turned like the map
        // image.
        Vector2 ToFrame(Vector3 p) => q * ((MapData.Uv(p) - selfUv) * mapSize);

        // the N, forward = the way the map image points north
        var north = MapData.Dir(new Vector3(0, 0, 1));
        var nDir = north.normalized;
        var nv = q * nDir;
        // 2 px in from the rim.
        _north.anchoredPosition = nv * (r - 2f);

        // named places, near you, with a little shape for each one
        // Anything beyond 8 px inside the rim counts as off the map: 122 px on a 260 px map.
        float margin = r - 8f;
        // Every place that still has a Poi this frame. Icons of places not in here get dropped
        // below.
        var live = new HashSet<MapData.Place>();
        foreach (var pl in MapData.Places)
        {
            if (pl.Poi == null) continue;
            live.Add(pl);
            Vector2 v;
            // The place is already in live, so a failed read keeps its icon as it was.
            try { v = ToFrame(pl.Poi.transform.position); } catch { continue; }
            bool near = v.sqrMagnitude <= margin * margin;

            PlaceIcons.TryGetValue(pl, out var ic);

            if (!near)
            {
                // out of range: don't pay for it; hide if we'd already made one
                if (ic != null && ic.Rt.gameObject.activeSelf) ic.Rt.gameObject.SetActive(false);
                continue;
            }

            // life: new icons every so often, and again when one has been culled.
            // A copied sprite lasts longer than our drawn dot.
            float life = ic != null ? Time.unscaledTime - ic.Made : 999f;
            if (ic == null || ic.Rt == null || life > (ic.Copied ? 20f : 3f))
            {
                if (ic?.Rt != null) UnityEngine.Object.Destroy(ic.Rt.gameObject);
                ic = new Icon { Rt = Gfx.Rect("Place", _marks), Made = Time.unscaledTime };
                ic.Rt.anchorMin = ic.Rt.anchorMax = new Vector2(0.5f, 0.5f);
                ic.Rt.sizeDelta = new Vector2(20f, 20f);
                bool copied = MapData.MakeIcon(pl, ic.Rt, 18f) != null;  // the object's own sprite
                ic.Copied = copied;
                if (!copied)  // couldn't lift one, a gold dot will do
                    Gfx.Img("Dot", ic.Rt, Gfx.Dot, new Color(0.95f, 0.85f, 0.40f), 9f);
                PlaceIcons[pl] = ic;
            }
            if (!ic.Rt.gameObject.activeSelf) ic.Rt.gameObject.SetActive(true);
            ic.Rt.anchoredPosition = v;
        }
        // forget places that are gone (new map)
        if (!live.IsSupersetOf(PlaceIcons.Keys))
        {
            // Keys are copied first because entries are removed inside the loop.
            foreach (var pl in new List<MapData.Place>(PlaceIcons.Keys))
                if (!live.Contains(pl))
                {
                    if (PlaceIcons[pl].Rt != null) UnityEngine.Object.Destroy(PlaceIcons[pl].Rt.gameObject);
                    PlaceIcons.Remove(pl);
                }
        }

        // police near you
        int n = 0;
        if (StreetMapCore.Police?.Value ?? true)
        {
            // Flips three times a second: blue for the first half of each third.
            bool blue = Mathf.Repeat(Time.unscaledTime * 3f, 1f) < 0.5f;
            try
            {
                var cops = PoliceOfficer.Officers;
                if (cops != null)
                    for (int i = 0; i < cops.Count; i++)
                    {
                        var o = cops[i];
                        if (o == null || !o.gameObject.activeInHierarchy) continue;
                        Vector2 v = ToFrame(o.transform.position);
                        if (v.sqrMagnitude > margin * margin) continue;   // only ones close by
                        var dot = Mark(CopMarks, n++, Gfx.Dot, 11f);
                        dot.color = blue ? new Color(0.25f, 0.50f, 1f) : new Color(1f, 0.2f, 0.2f);
                        dot.rectTransform.anchoredPosition = v;
                    }
            }
            catch { }
        }
        // This also runs with police off, where n is 0 and every dot hides.
        HideFrom(CopMarks, n);

        // the walking route: dots along the way, pin at your waypoint or pinned to the
        // rim, and the distance you'd walk.
        n = 0;
        if (Waypoint.Set)
        {
            // 180 m gives a dot about every 6.4 m.
            float step = range / 28f;          // spacing between the route's dots
            float start = 0f;
            // No more than 120 dots are drawn. Points outside the circle aren't counted.
            for (int i = 1; i < Waypoint.Route.Count && n < 120; i++)
            {
                var p0 = Waypoint.Route[i - 1];
                var p1 = Waypoint.Route[i];
                float segLen = Vector3.Distance(p0, p1);
                float d = start;
                // A zero-length segment draws nothing, so d / segLen never divides by zero.
                while (d < segLen && n < 120)
                {
                    Vector2 v = ToFrame(Vector3.Lerp(p0, p1, d / segLen));
                    if (v.sqrMagnitude <= margin * margin)
                    {
                        var dot = Mark(RouteDots, n++, Gfx.Dot, 6f);
                        dot.color = new Color(1f, 0.35f, 0.30f, 0.95f);
                        dot.rectTransform.anchoredPosition = v;
                    }
                    d += step;
                }
                // Carries the leftover so spacing continues. With step 6 and a 10 m segment, dots
                // fall at 0 and 6, and the next comes 2 m into the next segment.
                start = Mathf.Repeat(start - segLen, step);    // keep the rhythm across corners
            }

            var to = ToFrame(Waypoint.Pos);
            bool inside = to.sqrMagnitude <= margin * margin;
            _pin.gameObject.SetActive(inside);
            _pinEdge.gameObject.SetActive(!inside);
            if (inside)
            {
                _pin.rectTransform.anchoredPosition = to;
                // Route dots are made in the same parent after the pin, so it moves to the top
                // each frame.
                _pin.transform.SetAsLastSibling();      // pin over the dots
            }
            else
            {
                var d = to.normalized;
                // Just outside the ring. The sprite points up, hence the -90.
                _pinEdge.rectTransform.anchoredPosition = d * (r + 9f);
                _pinEdge.rectTransform.localEulerAngles = new Vector3(0f, 0f, Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg - 90f);
            }
            // the walk, if we have a route; the straight line as a fallback
            float distM = Waypoint.RouteLength > 0f
                ? Waypoint.RouteLength
                : Vector3.Distance(pos, Waypoint.Pos);
            // 1234 m shows "1.2 km" and 850 m shows "850 m", after the label and two spaces.
            _dist.text = (Waypoint.Label != null ? Waypoint.Label + "  " : "")
                       + (distM >= 1000f ? $"{distM / 1000f:0.0} km" : $"{distM:0} m");
        }
        else
        {
            if (_pin.gameObject.activeSelf) _pin.gameObject.SetActive(false);
            if (_pinEdge.gameObject.activeSelf) _pinEdge.gameObject.SetActive(false);
            _dist.text = "";
        }
        HideFrom(RouteDots, n);

        _area.text = MapData.Region ?? "";
    }

    // back to the main menu: the canvas and everything riding on it is gone, drop our refs
    public static void Unload()
    {
        // The pools point into the destroyed root, so they are emptied. The next Build and Mark
        // calls make fresh ones.
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        _hidden = false;
        PlaceIcons.Clear();
        CopMarks.Clear();
        RouteDots.Clear();
    }
}
