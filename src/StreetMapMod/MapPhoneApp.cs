/*
 * Builds a phone app with a pannable, zoomable town map on the left and a side panel on the right
 * that shows the current region, the pin and a list of nearby places. The static Tick drives the
 * app. It returns early unless the screen was built and the app is open, assigns the map texture
 * once MapData is ready, and zooms and centres on the player the first time after each opening.
 * After that it updates the player arrow, the pin and tap and wheel input on every tick, refreshes
 * place icons and side text every 0.5 s, and rebuilds the places list every 5 s. Map points are
 * handled as 0..1 coordinates of the content rect: markers are anchored at them, Focus turns them
 * into a content offset, and LocalUv turns a tap back into one for Waypoint. Waypoint holds the
 * pin that map taps, list rows and the Clear pin button all share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using S1API.PhoneApp;
using S1API.Utils;
using S1API.UI;
using Il2CppScheduleOne.PlayerScripts;
using ZenroLix;
using Object = UnityEngine.Object;

namespace StreetMapMod
{
    /// <summary>
    /// The phone app. You thumb through the town map on your phone: pan it,
    /// zoom it, see where you are, drop a pin, and pick a place out of a list
    /// to head for.
    /// </summary>
    public sealed class MapPhoneApp : PhoneApp
    {
        /// <summary>
        /// Set in OnCreated. Tick is static and reaches the app only through this field, so it does
        /// nothing until OnCreated has run.
        /// </summary>
        private static MapPhoneApp _instance;

        // View.
        private RectTransform _view;       // the pannable, zoomable map window
        private RectTransform _content;    // map image + markers, sized for zoom
        private RectTransform _marks;      // overlay holding the place icons, "You are here" marker + pin
        private RawImage _mapImg;          // shared texture from MapData
        private ScrollRect _scroll;
        private Image _me;
        private Image _pin;
        /// <summary>
        /// Per-place icon cache holding the slot rect, the unscaledTime it was built, and whether
        /// MakeIcon gave a picture (true) or the dot fallback was used. The time and the flag
        /// decide when UpdateMarks rebuilds the icon.
        /// </summary>
        private readonly Dictionary<MapData.Place, (RectTransform rt, float placed, bool sprite)> _icons
            = new Dictionary<MapData.Place, (RectTransform, float, bool)>();
        /// <summary>
        /// Multiplier on BaseScale, clamped to 1..8 by SetZoom. It survives closing the app, so a
        /// later opening keeps the last zoom unless it is still at 1.
        /// </summary>
        private float _zoom = 1f;

        // Side panel.
        private Text _where;
        private Text _pinText;
        private RectTransform _list;
        private ScrollRect _listScroll;

        /// <summary>
        /// unscaledTime deadlines for the 0.5 s marker and side-text refresh and the 5 s list
        /// rebuild. They are zeroed on first open so both run at once.
        /// </summary>
        private float _nextMarks, _nextList;
        /// <summary>
        /// _built stays false until Build finishes, which keeps Tick out. _centred is cleared on
        /// close so the next opening re-zooms and re-centres.
        /// </summary>
        private bool _built, _centred;
        /// <summary>
        /// Screen position where the current press began. On release it is compared with the
        /// release point to tell a tap from a drag.
        /// </summary>
        private Vector2 _downAt;
        private bool _down;
        /// <summary>
        /// Every button made by Btn, so that a press on any of them never arms a map tap.
        /// </summary>
        private readonly List<RectTransform> _btns = new List<RectTransform>();

        /// <summary>
        /// Icon size applied on the last UpdateMarks pass. A change of more than 1 px from it
        /// forces all markers to be resized.
        /// </summary>
        private float _iconPx;

        private static readonly Color Bg = new Color(0.07f, 0.09f, 0.10f);
        private static readonly Color Panel = new Color(0.11f, 0.14f, 0.16f);
        private static readonly Color RowBg = new Color(0.15f, 0.19f, 0.21f);
        private static readonly Color Teal = new Color(0.20f, 0.55f, 0.60f);
        private static readonly Color Red = new Color(0.75f, 0.22f, 0.18f);
        private static readonly Color Grey = new Color(0.25f, 0.28f, 0.30f);
        private static readonly Color Sub = new Color(0.70f, 0.76f, 0.78f);

        protected override string AppName => "EldeLio_StreetMap";
        protected override string AppTitle => "Street Map";
        protected override string IconLabel => "Street Map";
        protected override string IconFileName
            => "EldeLio_StreetMap.png";
        protected override Sprite IconSprite => Gfx.AppIcon();

        protected override void OnCreated()
        {
            base.OnCreated();
            _instance = this;
        }

        /// <summary>
        /// Build errors are logged and swallowed, leaving _built false so Tick never touches a
        /// half-built screen. The inner try keeps a logging failure from escaping too.
        /// </summary>
        protected override void OnCreatedUI(GameObject container)
        {
            try { Build(container); }
            catch (Exception e) { try { Core.Log.Warning("Street Map app: couldn't build its screen (" + e.Message + ")."); } catch { } }
        }

        // ----- Layout -----

        private void Build(GameObject container)
        {
            var bg = UIFactory.Panel("SMPanel", container.transform, Bg, null, null, true);

            // ----- Map window (left, pannable + zoomable) -----
            var viewGo = new GameObject("SMView");
            viewGo.transform.SetParent(bg.transform, false);
            _view = viewGo.AddComponent<RectTransform>();
            _view.anchorMin = new Vector2(0, 0);
            // The map window takes the left 68% of the panel. The side panel is anchored from 0.68
            // to 1, so the two split the width.
            _view.anchorMax = new Vector2(0.68f, 1);
            _view.offsetMin = new Vector2(10, 10);
            _view.offsetMax = new Vector2(-5, -10);
            viewGo.AddComponent<Image>().color = new Color(0.16f, 0.25f, 0.30f);
            // RectMask2D clips the content, which is larger than the window when zoomed, to the
            // window's bounds.
            viewGo.AddComponent<RectMask2D>();

            _content = Gfx.Rect("SMContent", _view);
            // The content is pinned to its parent's centre and positioned
            // entirely by offsets, so Focus() can put any map point under the
            // window's centre.
            _content.anchorMax = _content.anchorMin = new Vector2(0.5f, 0.5f);
            _content.pivot = new Vector2(0.5f, 0.5f);

            // The RawImage sits on the content itself, so the picture always fills the content
            // rect exactly. LocalUv and Place rely on this.
            _mapImg = _content.gameObject.AddComponent<RawImage>();
            _mapImg.color = Color.white;

            // _marks fills the content, so a child anchored at a uv by Place stays at that
            // fraction of the map at any zoom.
            _marks = Gfx.Rect("SMMarks", _content);
            Gfx.Fill(_marks);
            _pin = Gfx.Img("Pin", _marks, Gfx.Pin, new Color(1f, 0.30f, 0.25f), 52);
            // The pivot sits near the bottom, so the pin's tip rather than its centre marks the
            // spot.
            _pin.rectTransform.pivot = new Vector2(0.5f, 0.10f);
            _pin.gameObject.SetActive(false);
            _me = Gfx.Img("Me", _marks, Gfx.Arrow, new Color(1f, 0.85f, 0.30f), 44);
            _me.gameObject.AddComponent<Outline>().effectColor = new Color(0, 0, 0, .8f);

            _scroll = viewGo.AddComponent<ScrollRect>();
            _scroll.content = _content;
            _scroll.viewport = _view;
            _scroll.horizontal = _scroll.vertical = true;
            // Clamped stops drags past the map's edges, and Focus applies the same limit when it
            // sets a position directly.
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.inertia = true;
            _scroll.decelerationRate = 0.12f;
            // A sensitivity of 0 stops the ScrollRect from panning on the wheel. UpdateTap reads
            // the wheel as zoom instead.
            _scroll.scrollSensitivity = 0f;     // we handle the wheel ourselves, as zoom

            // Zoom buttons, floating on the map's own corner, plus a re-centre.
            Btn(bg.transform, "+", Teal, 44, 44, new Vector2(0.68f, 1), new Vector2(-62, -18),
                () => SetZoom(_zoom * 1.5f, true));
            // Each press multiplies or divides zoom by 1.5, for example 2.5 to 3.75 or 1.67.
            // SetZoom clamps to 1..8, so minus does nothing at 1. The buttons are anchored to the
            // map window's top-right corner, at x 0.68 of the panel.
            Btn(bg.transform, "-", Teal, 44, 44, new Vector2(0.68f, 1), new Vector2(-62, -68),
                () => SetZoom(_zoom / 1.5f, true));
            Btn(bg.transform, "Me", Grey, 44, 44, new Vector2(0.68f, 1), new Vector2(-62, -118),
                () => CentreOnMe());

            // ----- Side panel (right) -----
            var side = UIFactory.Panel("SMSide", bg.transform, Panel, null, null, false);
            var sideRt = side.GetComponent<RectTransform>();
            sideRt.anchorMin = new Vector2(0.68f, 0f);
            sideRt.anchorMax = new Vector2(1f, 1f);
            sideRt.offsetMin = new Vector2(5, 10);
            sideRt.offsetMax = new Vector2(-10, -10);

            Top(UIFactory.Text("Title", "STREET MAP", side.transform, 24,
                TextAnchor.UpperLeft, FontStyle.Bold).rectTransform, -8, 30);

            _where = UIFactory.Text("Where", "", side.transform, 16, TextAnchor.UpperLeft);
            _where.color = Sub;
            _where.supportRichText = true;
            _where.horizontalOverflow = HorizontalWrapMode.Wrap;
            Top(_where.rectTransform, -38, 40);
            _pinText = UIFactory.Text("PinText", "", side.transform, 15, TextAnchor.UpperLeft);
            _pinText.color = new Color(1f, 0.60f, 0.55f);
            _pinText.supportRichText = true;
            _pinText.horizontalOverflow = HorizontalWrapMode.Wrap;
            Top(_pinText.rectTransform, -78, 38);

            // The side text is refreshed at once rather than on the next 0.5 s tick. The map pin
            // itself hides on the next UpdateMe.
            Btn(side.transform, "Clear pin", Red, 110, 30, new Vector2(1, 1), new Vector2(-62, -132),
                () => { Waypoint.Clear(); RefreshSide(); });
            var hint = UIFactory.Text("Hint", "Tap the map to drop a pin.", side.transform, 14,
                TextAnchor.UpperLeft);
            hint.color = Sub;
            hint.horizontalOverflow = HorizontalWrapMode.Wrap;
            var hintRt = hint.rectTransform;
            hintRt.anchorMin = new Vector2(0, 1);
            hintRt.anchorMax = new Vector2(1, 1);
            hintRt.pivot = new Vector2(0, 1);
            hintRt.offsetMin = new Vector2(12, 0);
            hintRt.offsetMax = new Vector2(-130, 0);
            hintRt.anchoredPosition = new Vector2(12, -120);
            // Setting sizeDelta last makes the hint's width the panel width minus 142 px, which
            // leaves room on its right for the 110 px Clear pin button.
            hintRt.sizeDelta = new Vector2(-142, 32);

            var head = UIFactory.Text("PlacesHead", "PLACES", side.transform, 16,
                TextAnchor.UpperLeft, FontStyle.Bold);
            head.color = new Color(0.45f, 0.85f, 0.90f);
            Top(head.rectTransform, -158, 22);

            _list = UIFactory.ScrollableVerticalList(
                "SMList", side.transform, out _listScroll);
            var listScrollRt = _listScroll.GetComponent<RectTransform>();
            if (listScrollRt != null)
            {
                listScrollRt.anchorMin = new Vector2(0, 0);
                listScrollRt.anchorMax = new Vector2(1, 1);
                listScrollRt.offsetMin = new Vector2(8, 8);
                // The top offset of -184 starts the list just below the PLACES heading, which ends
                // at 158 + 22 = 180 px from the top.
                listScrollRt.offsetMax = new Vector2(-8, -184);
            }
            _listScroll.scrollSensitivity = 40;
            _list.sizeDelta = new Vector2(0, _list.sizeDelta.y);
            _list.anchoredPosition = new Vector2(0, _list.anchoredPosition.y);
            var vlg = _list.GetComponent<VerticalLayoutGroup>();
            if (vlg != null)
            {
                vlg.padding = new RectOffset(4, 4, 6, 6);
                vlg.spacing = 6;
                // Width control and force-expand stretch each row across the list, while each
                // row's LayoutElement fixes its height at 52.
                vlg.childControlWidth = true;
                vlg.childForceExpandWidth = true;
            }
            _built = true;
        }

        /// <summary>
        /// Pins a rect to its parent's top edge with 12 px side margins, its top y px below that
        /// edge and h px tall. The -24 width in sizeDelta matches the two margins.
        /// </summary>
        private static void Top(RectTransform rt, float y, float h)
        {
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(0.5f, 1);
            rt.offsetMin = new Vector2(12, 0);
            rt.offsetMax = new Vector2(-12, 0);
            rt.anchoredPosition = new Vector2(0, y);
            rt.sizeDelta = new Vector2(-24, h);
        }

        /// <summary>
        /// Places a fixed-size button by its centre at pos from the anchor and records it in _btns.
        /// Labels of up to two characters ("+", "-", "Me") get a 22 pt font and longer ones 15 pt.
        /// Exceptions from the click action are logged as warnings instead of propagating.
        /// </summary>
        private (GameObject, Button, Text) Btn(Transform parent, string label, Color c, float w, float h,
            Vector2 anchor, Vector2 pos, Action click)
        {
            var (go, b, t) = UIFactory.ButtonWithLabel("Btn", label, parent, c, w, h);
            var grt = go.GetComponent<RectTransform>();
            grt.anchorMin = grt.anchorMax = anchor;
            grt.pivot = new Vector2(0.5f, 0.5f);
            grt.anchoredPosition = pos;
            _btns.Add(grt);
            t.fontSize = label.Length <= 2 ? 22 : 15;
            EventHelper.AddListener(() => { try { click(); } catch (Exception e) { Core.Log.Warning("Street Map app: " + e.Message); } }, b.onClick);
            return (go, b, t);
        }

        // ----- Map geometry -----

        private Vector2 MapSize => MapData.TexPx * _zoom * BaseScale;

        /// <summary>
        /// 7.5% of the window height, clamped to 40..120: a 600 px window gives 45. Until the
        /// window has a real height above 10, 700 is used, which gives 52.5.
        /// </summary>
        private float IconPx
            => Mathf.Clamp((_view != null && _view.rect.height > 10 ? _view.rect.height : 700f) * 0.075f, 40, 120);

        /// <summary>
        /// Takes the larger of the width and height ratios, so at zoom 1 the map covers the window
        /// in both directions. For example, an 800x600 window and a 2048x2048 texture give
        /// max(0.39, 0.29) = 0.39, making the content about 800x800.
        /// </summary>
        private float BaseScale
        {
            get
            {
                if (_view == null || MapData.TexPx.x <= 0) return 1;
                // Cover the viewport so there's never an empty edge.
                return Mathf.Max(_view.rect.width / MapData.TexPx.x, _view.rect.height / MapData.TexPx.y);
            }
        }

        /// <summary>
        /// The centre uv is read before resizing because ViewCentreUv divides by the current size.
        /// That same point is refocused afterwards. Without keepCentre the offset is left
        /// untouched.
        /// </summary>
        private void SetZoom(float z, bool keepCentre)
        {
            z = Mathf.Clamp(z, 1f, 8f);
            Vector2 uv = ViewCentreUv();
            _zoom = z;
            _content.sizeDelta = MapSize;
            if (keepCentre) Focus(uv);
        }

        /// <summary>Which point of the map is under the middle of the view.</summary>
        private Vector2 ViewCentreUv()
        {
            Vector2 s = _content.sizeDelta;
            // Content that has not been sized yet reports the map's middle, which avoids dividing
            // by zero.
            if (s.x <= 0) return new Vector2(0.5f, 0.5f);
            // The content is centred on its anchoredPosition, so offset divided by size gives how
            // far the map's middle has moved. An offset of -200 on 1000 px content gives uv.x 0.7.
            return new Vector2(0.5f - _content.anchoredPosition.x / s.x,
                               0.5f - _content.anchoredPosition.y / s.y);
        }

        private void Focus(Vector2 uv)
        {
            Vector2 s = _content.sizeDelta;
            // This is the inverse of ViewCentreUv: uv.x 0.7 on 1000 px content gives x = -200.
            var pos = new Vector2((0.5f - uv.x) * s.x, (0.5f - uv.y) * s.y);
            // The offset is limited to half the overhang so no content edge comes inside the
            // window. Content smaller than the window is held at 0.
            float maxX = Mathf.Max(0f, (s.x - _view.rect.width) * 0.5f);
            float maxY = Mathf.Max(0f, (s.y - _view.rect.height) * 0.5f);
            pos.x = Mathf.Clamp(pos.x, -maxX, maxX);
            pos.y = Mathf.Clamp(pos.y, -maxY, maxY);
            _content.anchoredPosition = pos;
            // Zeroing velocity stops inertia from an earlier drag from carrying the view off the
            // focused point.
            try { _scroll.velocity = Vector2.zero; } catch { }
        }

        private void CentreOnMe()
        {
            var p = Player.Local;
            // Does nothing when there is no local player.
            if (p != null) Focus(MapData.Uv(p.transform.position));
        }

        /// <summary>
        /// Anchoring both corners at uv with a zero offset puts the rect's pivot at that fraction
        /// of _marks, so no recalculation is needed when the zoom changes.
        /// </summary>
        private void Place(RectTransform rt, Vector2 uv)
        {
            rt.anchorMin = rt.anchorMax = uv;
            rt.anchoredPosition = Vector2.zero;
        }

        private void UpdateMarks()
        {
            float px = IconPx;
            // A view-height change of more than 1 px marks every icon for rebuilding at the new
            // size.
            bool sized = Mathf.Abs(px - _iconPx) > 1f;
            _iconPx = px;
            if (sized)
            {
                _me.rectTransform.sizeDelta = new Vector2(px * 1.05f, px * 1.05f);
                _pin.rectTransform.sizeDelta = new Vector2(px * 1.2f, px * 1.2f);
            }

            // Places seen in this pass. Cached icons for any other place are destroyed below.
            var keep = new HashSet<MapData.Place>();
            foreach (var pl in MapData.Places)
            {
                // Places without a Poi get no icon. Because they never enter keep, any old icon
                // they had is removed too.
                if (pl.Poi == null) continue;
                keep.Add(pl);
                _icons.TryGetValue(pl, out var cell);
                // A missing entry comes back as the default tuple with rt null, so it counts as
                // fresh. A place that fell back to a dot re-runs MakeIcon after 3 s; a picture
                // icon is rebuilt after 20 s.
                bool fresh = cell.rt == null || Time.unscaledTime - cell.placed
                             > (cell.sprite ? 20f : 3f);     // picture icons are rebuilt less often
                if (fresh || sized)
                {
                    if (cell.rt != null) Object.Destroy(cell.rt.gameObject);
                    var slot = Gfx.Rect("Place", _marks);   // one per place
                    slot.sizeDelta = new Vector2(px, px);
                    // MakeIcon is given a size of 1.75 × px, and a null result means no picture
                    // was made. In that case the slot gets a dot at 60% of px, and the place
                    // retries after 3 s.
                    bool sprite = MapData.MakeIcon(pl, slot, px * 1.75f) != null;
                    if (!sprite)
                        Gfx.Img("Dot", slot, Gfx.Dot, new Color(0.95f, 0.85f, 0.40f), px * 0.6f);
                    cell = (slot, Time.unscaledTime, sprite);
                    _icons[pl] = cell;
                }
                // The position is set on every pass, cached icons included, so moving Poi objects
                // are tracked. A failure for one place skips only that place.
                try { Place(cell.rt, MapData.Uv(pl.Poi.transform.position)); } catch { }
            }
            // The keys are copied so entries can be removed while looping.
            foreach (var pl in new List<MapData.Place>(_icons.Keys))
            {
                if (keep.Contains(pl)) continue;
                if (_icons[pl].rt != null) Object.Destroy(_icons[pl].rt.gameObject);
                _icons.Remove(pl);
            }

            // Moving the pin and then the arrow to the end of _marks draws them over all place
            // icons, with the player arrow on top.
            _pin.transform.SetAsLastSibling();
            _me.transform.SetAsLastSibling();
        }

        private void UpdateMe()
        {
            var p = Player.Local;
            if (p == null) return;
            Place(_me.rectTransform, MapData.Uv(p.transform.position));
            var cam = Camera.main;
            // The forward vector is mapped into a 2D map direction. Atan2 measures from +x, and
            // subtracting 90 measures from +y. A direction of (0,1) gives 0° and (1,0) gives -90°.
            var dir = MapData.Dir(cam != null ? cam.transform.forward : p.transform.forward);
            _me.transform.localEulerAngles = new Vector3(0, 0, Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90);

            // The pin is shown and placed whenever a waypoint exists. It is deactivated only when
            // it is still active, to avoid repeated SetActive calls.
            if (Waypoint.Set)
            {
                _pin.gameObject.SetActive(true);
                Place(_pin.rectTransform, MapData.Uv(Waypoint.Pos));
            }
            else if (_pin.gameObject.activeSelf)
            {
                _pin.gameObject.SetActive(false);
            }
        }

        private void UpdateTap()
        {
            var mp = MousePos();

            if (InputUtil.MouseDown(0))
            {
                // A press only arms a tap when it starts over the map and off the buttons floating
                // on it, so a press that begins on the side panel or a button never drops a pin.
                _down = Over(_view, mp) && !_btns.Exists(b => Over(b, mp));
                _downAt = mp;
            }
            if (_down && !InputUtil.MouseHeld(0))
            {
                _down = false;
                // A click, not a drag: drop the pin.
                if ((mp - _downAt).magnitude < 8f && Over(_view, mp) && LocalUv(mp, out var uv))
                {
                    Waypoint.Place(MapData.World(uv));
                    RefreshSide();
                }
            }

            // Wheel over the map: zoom, keeping the view's centre.
            float wheel = 0;
            // The legacy Input API is tried first. If it throws, the Input System mouse is used,
            // with its scroll scaled down by 120. Only the sign and the 0.01 threshold matter
            // below.
            try { wheel = UnityEngine.Input.mouseScrollDelta.y; }
            catch
            {
                try
                {
                    var m = UnityEngine.InputSystem.Mouse.current;
                    if (m != null) wheel = m.scroll.ReadValue().y / 120f;
                }
                catch { }
            }
            if (Mathf.Abs(wheel) > 0.01f && Over(_view, mp))
            {
                // One wheel step zooms in by 1.25 or out by 0.8, so one step each way returns to
                // the same zoom unless clamped.
                SetZoom(_zoom * (wheel > 0 ? 1.25f : 0.8f), true);
            }
        }

        /// <summary>
        /// Uses the same fallback order as the wheel and returns (0,0) when neither input API gives
        /// a position.
        /// </summary>
        private static Vector2 MousePos()
        {
            try { return UnityEngine.Input.mousePosition; }
            catch
            {
                try
                {
                    var m = UnityEngine.InputSystem.Mouse.current;
                    if (m != null) return m.position.ReadValue();
                }
                catch { }
            }
            return Vector2.zero;
        }

        /// <summary>The event camera for the map, or null if the canvas is screen-space-overlay.</summary>
        private Camera CanvasCam()
        {
            // Phone panel may sit on a non-root canvas; resolve the root for
            // both the camera and the event camera.
            var canvas = _view.GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            canvas = canvas.rootCanvas;
            // RectTransformUtility needs a null camera for overlay canvases, and the canvas's
            // world camera otherwise.
            return canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }
        private bool Over(RectTransform rt, Vector2 screen)
            => RectTransformUtility.RectangleContainsScreenPoint(rt, screen, CanvasCam());

        /// <summary>Screen point to a position on the content (the whole source), as 0..1 of it.</summary>
        private bool LocalUv(Vector2 screen, out Vector2 uv)
        {
            uv = default;
            // The image fills the whole map.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_content, screen, CanvasCam(),
                out Vector2 local)) return false;
            var r = _content.rect;
            // The content rect is centred on its pivot, so subtracting xMin and dividing by the
            // width gives 0..1. On a 1000 px rect, local x 250 with xMin -500 gives 0.75.
            uv = new Vector2((local.x - r.xMin) / r.width, (local.y - r.yMin) / r.height);
            return uv.x >= 0 && uv.x <= 1 && uv.y >= 0 && uv.y <= 1;
        }

        // ----- Side panel content -----

        private void RefreshSide()
        {
            // A null region is shown as "town".
            _where.text = "You're in <b>" + (MapData.Region ?? "town") + "</b>.";
            if (Waypoint.Set)
            {
                var p = Player.Local;
                // Distance is in world units, shown in m below 1000 and in km above it: 820 gives
                // "820 m" and 1534 gives "1.5 km". With no player it shows 0 m.
                float d = p != null ? Vector3.Distance(p.transform.position, Waypoint.Pos) : 0;
                _pinText.text = "Pin: " + (Waypoint.Label ?? "dropped on the map") + ", " + (d >= 1000 ? (d / 1000).ToString("0.0") + " km" : d.ToString("0") + " m") + " away.";
            }
            else
            {
                _pinText.text = "No pin. Tap the map or pick a place.";
            }
        }

        private void RefreshList()
        {
            // Rebuild only on the slow tick.
            for (int i = _list.childCount - 1; i >= 0; i--) Object.Destroy(_list.GetChild(i).gameObject);

            var me = Player.Local;
            var here = me != null ? me.transform.position : Vector3.zero;
            // Places sharing a trimmed name collapse to the first in MapData.Places order, and the
            // 60 nearest are listed. With no player, distances are measured from the world origin.
            var places = MapData.Places
                // One entry per name: repeated door markers would read as the
                // same shop over and over rather than telling you anything.
                .Where(p => p.Poi != null && !string.IsNullOrWhiteSpace(p.Name))
                .GroupBy(p => p.Name.Trim())
                .Select(g => g.First())
                .OrderBy(p => Vector3.Distance(here, p.Poi.transform.position))
                .Take(60)
                .ToList();
            foreach (var pl in places)
            {
                var row = new GameObject("Row");
                row.transform.SetParent(_list, false);
                row.AddComponent<RectTransform>();
                var le = row.AddComponent<LayoutElement>();
                le.preferredHeight = 52;
                le.minHeight = 52;
                row.AddComponent<Image>().color = RowBg;
                var rowBtn = row.AddComponent<Button>();
                float d = Vector3.Distance(here, pl.Poi.transform.position);
                // Collapse newlines: the name is a single line of text, and a
                // newline in it left that row with a stray blank line.
                string name = (pl.Name ?? "").Replace("\n", " ").Trim();
                // Name on top, distance below and smaller.
                var title = UIFactory.Text(
                    "Name",
                    name + "\n<size=14><color=#9fb3b8>" + (d >= 1000 ? (d / 1000).ToString("0.0") + " km" : d.ToString("0") + " m") + " away</color></size>",
                    row.transform,
                    15,
                    TextAnchor.MiddleLeft);
                title.supportRichText = true;
                title.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Fit inside the fixed 52px row so two lines never overlap.
                title.verticalOverflow = VerticalWrapMode.Truncate;             // readable, not garbled
                // The text ignores raycasts so clicks fall through to the row's Button.
                title.raycastTarget = false;
                // Best fit shrinks the text from 15 pt down to 11 pt so that long names still fit
                // the row.
                title.resizeTextForBestFit = true;
                title.resizeTextMinSize = 11;
                title.resizeTextMaxSize = 15;
                var trt = title.rectTransform;
                trt.anchorMin = Vector2.zero;
                trt.anchorMax = Vector2.one;
                trt.offsetMin = new Vector2(10, 3);
                trt.offsetMax = new Vector2(-6, -3);
                // The click places the pin at the place with its name as the label, centres the
                // map there and refreshes the side text. Poi is checked again because the place
                // may have lost it since the row was built.
                EventHelper.AddListener(() =>
                {
                    try
                    {
                        if (pl.Poi == null) return;
                        Waypoint.Place(pl.Poi.transform.position, pl.Name);
                        Focus(MapData.Uv(pl.Poi.transform.position));
                        RefreshSide();
                    }
                    catch (Exception e) { Core.Log.Warning("Street Map app: " + e.Message); }
                }, rowBtn.onClick);
            }
            // An empty list gets a single line of text instead of rows.
            if (places.Count == 0) UIFactory.Text("None", "No places on the map yet.", _list.transform, 14, TextAnchor.MiddleLeft).color = Sub;
        }

        // ----- Driver -----

        /// <summary>Updates the app; does nothing while it's closed.</summary>
        public static void Tick()
        {
            var app = _instance;
            // Nothing runs until OnCreated has set the instance and Build has succeeded.
            if (app == null || !app._built) return;

            bool open = false;
            // A failing IsOpen counts as closed. Closing resets _centred and drops any armed
            // press, so a release after reopening is not taken as a tap.
            try { open = app.IsOpen(); } catch { }
            if (!open) { app._centred = false; app._down = false; return; }

            // Until MapData is ready, only the status text is updated.
            if (!MapData.Ready) { app._where.text = "Reading the town map..."; return; }

            if (app._mapImg.texture == null)
            {
                // The texture is assigned once, and MapData's uvRect chooses which part of it is
                // shown.
                app._mapImg.texture = MapData.Tex;
                app._mapImg.uvRect = MapData.TexUv;
            }

            if (!app._centred)
            {
                app._centred = true;
                app._content.sizeDelta = app.MapSize;
                // Open zoomed in a little, centred on the player.
                app.SetZoom(app._zoom < 1.01f ? 2.5f : app._zoom, false);
                app.CentreOnMe();
                // Zeroed timers make markers, side text and the list refresh on this same tick.
                app._nextMarks = 0;
                app._nextList = 0;
            }

            // The arrow, the pin and input are handled on every tick. The more costly updates
            // below run on timers.
            app.UpdateMe();
            app.UpdateTap();

            if (Time.unscaledTime >= app._nextMarks)
            {
                app._nextMarks = Time.unscaledTime + 0.5f;
                app.UpdateMarks();
                app.RefreshSide();
            }
            if (Time.unscaledTime >= app._nextList)
            {
                // The list destroys and recreates all its rows, so it runs only every 5 s.
                app._nextList = Time.unscaledTime + 5f;
                app.RefreshList();
            }
        }
    }
}
