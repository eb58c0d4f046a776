using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.UI.Phone.Map;
using UnityEngine;
using UnityEngine.UI;

namespace StreetMapMod;

// everything this mod knows about the town map: where the picture is, and how a spot on it matches a
// spot in the world. the picture is found through the map app; the match (which is nothing but a
// straight line between two facts - "here is the middle of the town", "this far is how far it looks")
// is measured with a probe placed the way the game places its markers on the map.
static class MapData
{
    public static Texture Tex;
    public static Vector2 TexPx;          // picture size in pixels
    public static Rect TexUv = new(0, 0, 1, 1);  // which part of the picture the world really is
    public static bool Ready;

    // uv = o + x*worldX + z*worldZ (o set relative to the world's middle). uv measures 0 at the picture's
    // left and bottom, 1 at its right and top.
    static Vector2 _o, _x, _z;
    static float _det;

    // retry until a player is loaded and standing somewhere: before that the map app may hold the
    // preview map in the same slot.
    static float _nextTry;
    static int _tries;
    public static readonly List<Place> Places = new();
    /// <summary>
    /// Starting at -10 makes the first check pass at once.
    /// </summary>
    private static float _placesAt = -10f;
    public static void Reset()
    {
        Ready = false;
        Tex = null;
        _tries = 0;
        _nextTry = 0;
        Places.Clear();
        _placesAt = -10f;
    }

    public static void Update()
    {
        // Setup is tried every 2 s, at most 30 times (about a minute). A failure is logged only on
        // the last try.
        if (!Ready && Time.unscaledTime >= _nextTry && _tries < 30)
        {
            _nextTry = Time.unscaledTime + 2f;
            _tries++;
            try { Setup(); }
            catch (System.Exception e) { if (_tries == 30) Core.Log.Warning($"Street Map: couldn't read the town map ({e.Message})."); }
        }
        // The list of places is rebuilt at most every 3 s.
        if (Ready && Time.unscaledTime - _placesAt > 3f) RefreshPlaces();
    }

    static void Setup()
    {
        var app = PlayerSingleton<MapApp>.Instance;
        var mpu = Singleton<MapPositionUtility>.Instance;
        if (app == null || mpu == null) return;
        var spr = app.MainMapSprite;
        if (spr == null || spr.texture == null) return;
        var back = app.BackgroundImage;
        var mapRt = back != null ? back.rectTransform : app.ContentRect;   // the bounds of the picture itself
        var markers = app.PoIContainer != null ? app.PoIContainer : app.ContentRect; // the panel the picture inside matches
        if (mapRt == null || markers == null) return;

        // where an anchor-spread marker would sit, copied from one the game built in that panel, so a
        // probe marker lands exactly where a town marker would.
        Vector2 aMin = new(0.5f, 0.5f), aMax = aMin, piv = aMin;
        // The first marker that has UI supplies the layout. If there is none, the probe keeps
        // centre anchors and pivot.
        foreach (var p in Object.FindObjectsOfType<POI>())
            if (p != null && p.UI != null) { aMin = p.UI.anchorMin; aMax = p.UI.anchorMax; piv = p.UI.pivot; break; }

        var go = new GameObject("SM_Probe");
        var probe = go.AddComponent<RectTransform>();
        Vector2 Uv(Vector3 w)
        {
            probe.anchoredPosition = mpu.GetMapPosition(w);
            var local = mapRt.InverseTransformPoint(probe.position);
            var r = mapRt.rect;
            // The probe's point becomes a fraction of the picture's rect: 0 at left and bottom, 1
            // at right and top, and outside 0..1 beyond the edges.
            return new((local.x - r.xMin) / r.width, (local.y - r.yMin) / r.height);
        }
        // worldPositionStays is false so the anchors and anchoredPosition set next are read in the
        // marker panel's space, as the game's markers are.
        probe.SetParent(markers, false);
        probe.anchorMin = aMin; probe.anchorMax = aMax; probe.pivot = piv;
        probe.sizeDelta = Vector2.zero;
        Vector2 atOrigin, atX, atZ;
        try { atOrigin = Uv(Vector3.zero); atX = Uv(new Vector3(100, 0, 0)); atZ = Uv(new Vector3(0, 0, 100)); }
        finally { Object.Destroy(go); }

        // Each probe step is 100 m, so dividing by 100 gives the uv change per metre. For example,
        // if atX - atOrigin = (0.12, 0.01), then _x = (0.0012, 0.0001).
        _o = atOrigin; _x = (atX - atOrigin) / 100f; _z = (atZ - atOrigin) / 100f;
        _det = _x.x * _z.y - _x.y * _z.x;
        // A zero or NaN determinant means the probes did not separate, so World() could not be
        // inverted. Ready stays false and Update tries again.
        if (Mathf.Abs(_det) < 1e-9f || float.IsNaN(_det)) return;
        Tex = spr.texture;
        var tr = spr.textureRect;       // which part of the shared map the world really covers
        TexPx = new Vector2(tr.width, tr.height);
        // The sprite may be one part of a larger texture. For example, tr.x = 512 on a 2048-wide
        // texture gives TexUv.x = 0.25.
        TexUv = new Rect(tr.x / Tex.width, tr.y / Tex.height, tr.width / Tex.width, tr.height / Tex.height);
        Ready = true;

        var pl = Player.Local;
        var at = pl != null ? $", you at {Uv(pl.transform.position)}" : "";
        Core.Log.Msg($"Street Map: town map {TexPx.x:0}x{TexPx.y:0}, {MetersAcross:0} m across{at}.");
        if (ElleFen.FortifyApi.DevKeys)
        {
            Core.Log.Msg($"Street Map: uv = ({_o.x:F6}, {_o.y:F6}) + ({_x.x:F9}, {_x.y:F9})*x + ({_z.x:F9}, {_z.y:F9})*z; texture rect {TexUv}; markers anchored {aMin}/{aMax} pivot {piv}.");
            DevExport();
        }
    }

    // dev only: a copy of the map picture the game is using, saved to the user data folder, so the
    // map's contents can be read off the picture itself.
    static void DevExport()
    {
        try
        {
            // The texture is blitted into a temporary render texture and read back from there, so
            // the source need not be CPU-readable. RenderTexture.active is restored before the
            // release.
            var rt = RenderTexture.GetTemporary(Tex.width, Tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(Tex, rt);
            var prev = RenderTexture.active; RenderTexture.active = rt;
            var copy = new Texture2D(Tex.width, Tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, Tex.width, Tex.height), 0, 0); copy.Apply();
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            var bytes = ImageConversion.EncodeToPNG(copy);
            // The PNG comes back as an interop array, and File.WriteAllBytes needs a managed
            // byte[].
            var arr = new byte[bytes.Length];
            for (var i = 0; i < arr.Length; i++) arr[i] = bytes[i];
            File.WriteAllBytes(Path.Combine(MelonLoader.Utils.MelonEnvironment.UserDataDirectory, "StreetMap_town.png"), arr);
            Object.Destroy(copy);
            Core.Log.Msg($"Street Map: dev map picture saved ({Tex.width}x{Tex.height}).");
        }
        catch (System.Exception e) { Core.Log.Msg($"Street Map: dev map picture not saved ({e.Message})."); }
    }

    public static Vector2 Uv(Vector3 w) => _o + _x * w.x + _z * w.z;

    public static Vector3 World(Vector2 uv)
    {
        var d = uv - _o;
        // This is the inverse of Uv by Cramer's rule on the 2x2 matrix [_x _z], which is why _det
        // must be non-zero.
        float wx = (d.x * _z.y - d.y * _z.x) / _det, wz = (_x.x * d.y - _x.y * d.x) / _det;
        return new Vector3(wx, 0, wz);
    }

    // how many metres of the world the whole picture spans across/up
    public static float MetersAcross => _x.magnitude > 1e-9f ? 1f / _x.magnitude : 1000f;
    public static float MetersTall => _z.magnitude > 1e-9f ? 1f / _z.magnitude : 1000f;

    // map shift of a world vector given in metres, in picture pixels
    public static Vector2 Dir(Vector3 d)
    {
        var v = _x * d.x + _z * d.z;
        // The uv shift is scaled by the sprite rect's pixel size, not the whole texture's.
        return new Vector2(v.x * TexPx.x, v.y * TexPx.y);
    }

    // the part of a marker that is actually drawn, in the marker's own units: the box around every
    // visible graphic under it (enabled, not see-through, and for images with a sprite). where that
    // comes out as next to nothing, the box around all its children is used instead.
    static Bounds DrawnBounds(RectTransform root)
    {
        var b = Measure(root, true);
        // Anything wider or taller than 2 units counts as drawn.
        return b.size.x > 2 || b.size.y > 2 ? b : Measure(root, false);
    }
    static Bounds Measure(RectTransform root, bool visibleOnly)
    {
        var corners = new Il2CppStructArray<Vector3>(4); bool has = false; Vector3 mn = default, mx = default;
        foreach (var t in root.GetComponentsInChildren<RectTransform>(false))
        {
            if (t == null) continue;
            if (visibleOnly)
            {
                var g = t.GetComponent<Graphic>();
                if (g == null || !g.enabled || g.color.a < 0.05f) continue;
                if (g.TryCast<Image>() is { } im && im.sprite == null) continue;
            }
            t.GetWorldCorners(corners);
            for (var i = 0; i < 4; i++)
            {
                // Corners are taken into root's local space, so the box is in the marker's own
                // units whatever the canvas scale.
                var p = root.transform.InverseTransformPoint(corners[i]);
                if (!has) { mn = mx = p; has = true; } else { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
            }
        }
        var bounds = new Bounds();
        // If nothing matched, the result is a zero-size box at the origin.
        if (has) bounds.SetMinMax(mn, mx);
        return bounds;
    }

    // a copy of a map marker's icon under the given parent, with clicks and input turned off, scaled
    // so its drawn part is the asked-for size and centred on the parent
    public static GameObject MakeIcon(Place pl, Transform parent, float size)
    {
        if (pl?.Src == null) return null;
        try
        {
            var copy = Object.Instantiate(pl.Src, parent, false);
            copy.name = "SM_Icon"; copy.SetActive(true);
            foreach (var g in copy.GetComponentsInChildren<Graphic>(true)) g.raycastTarget = false;
            foreach (var sel in copy.GetComponentsInChildren<Selectable>(true)) sel.enabled = false;
            // Nested canvases and raycasters are removed so the copy takes no clicks of its own.
            foreach (var rc in copy.GetComponentsInChildren<GraphicRaycaster>(true)) Object.Destroy(rc);
            foreach (var cv in copy.GetComponentsInChildren<Canvas>(true)) Object.Destroy(cv);

            var target = copy.GetComponent<RectTransform>();
            var src = pl.Src.GetComponent<RectTransform>();
            if (target != null && src != null)
            {
                var sz = src.rect.size;
                var b = DrawnBounds(src);                        // the part of the picture that is shown
                var full = Mathf.Max(b.size.x, b.size.y);        // its longer side in its own units
                // For example, if nothing is drawn and the box is 30x20, full = 30. A 4x4 box
                // still gives 8.
                if (full < 4f) full = Mathf.Max(8f, Mathf.Max(sz.x, sz.y)); // next to nothing drawn: use the box, at least 8
                var scale = size / full;                         // the drawn part has the asked-for size
                target.anchorMin = target.anchorMax = new Vector2(0.5f, 0.5f);
                target.pivot = src.pivot; target.sizeDelta = sz;
                // upright, scaled, and shifted so the middle of the drawn part sits on the anchor
                target.localRotation = Quaternion.identity; target.localScale = Vector3.one * scale;
                // For example, a drawn centre of (6, -4) at scale 0.5 is shifted by (-3, 2).
                target.anchoredPosition = -(Vector2)b.center * scale;
                if (!_sizeLogged) { _sizeLogged = true; Core.Log.Msg($"Street Map: map markers are {sz.x:0}x{sz.y:0}, show {b.size.x:0}x{b.size.y:0} (all boxes {Measure(src, false).size.x:0}), drawn at {size:0}."); }
            }
            return copy;
        }
        catch { return null; }
    }
    private static bool _sizeLogged;

    // the name of the map region the player is standing in, or null when there is no player or map.
    private static float _regionAt = -10f;
    private static string _region;
    public static string Region
    {
        get
        {
            // A cached value is returned for up to 1 s.
            if (Time.unscaledTime - _regionAt < 1f) return _region;      // lines are looked up every frame: refresh the world only once a second
            _regionAt = Time.unscaledTime;
            try
            {
                var pl = Player.Local; var map = Singleton<Map>.Instance;
                if (pl == null || map == null) { _region = null; return null; }
                var r = map.GetRegionFromPosition(pl.transform.position);
                string nm = null; try { nm = map.GetRegionData(r)?.Name; } catch { }
                // Without a display name, the region's enum name is used.
                _region = string.IsNullOrEmpty(nm) ? r.ToString() : nm;
            }
            catch { _region = null; }
            return _region;
        }
    }

    private static void RefreshPlaces()
    {
        _placesAt = Time.unscaledTime;
        var keep = new Dictionary<nint, Place>();
        // Places are keyed by the native object pointer, so a marker keeps its Place, and its
        // first found Icon, across refreshes.
        foreach (var p in Places) if (p.Poi != null) keep[p.Poi.Pointer] = p;
        Places.Clear();
        var pl = Player.Local;
        try
        {
            // every active point of interest the game has
            foreach (var poi in Object.FindObjectsOfType<POI>())
            {
                if (poi == null || !poi.isActiveAndEnabled) continue;
                // Markers anywhere under the local player's root object are skipped.
                if (pl != null && poi.transform.IsChildOf(pl.transform.root)) continue;     // yourself
                if (!keep.TryGetValue(poi.Pointer, out var place)) place = new Place { Poi = poi };
                try { place.Name = poi.MainText; } catch { }
                if (string.IsNullOrEmpty(place.Name)) { try { place.Name = poi.DefaultMainText; } catch { } }
                try
                {
                    var ic = poi.IconContainer;
                    place.Src = ic != null ? ic.gameObject : null;
                    // The icon is looked up only once per Place. Src is refreshed every time.
                    if (place.Icon == null && ic != null)
                    { foreach (var img in ic.GetComponentsInChildren<Image>(true)) if (img != null && img.sprite != null) { place.Icon = img.sprite; break; } }
                }
                catch { }
                // The name check comes after the icon lookup, so a "You" marker is never listed
                // even if it sits outside the player's hierarchy.
                if (place.Name == "You") continue;         // self marker and its title
                Places.Add(place);
            }
        }
        catch { }
    }

    internal sealed class Place { public POI Poi; public string Name; public Sprite Icon; public GameObject Src; }
}
