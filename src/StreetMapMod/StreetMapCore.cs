/*
 * Registers the mod with MelonLoader, creates the StreetMap preferences that the minimap reads,
 * and drives the mod each frame. OnUpdate, only while in game, advances the shared frame state,
 * map data, waypoint and phone app, then reads the toggle and zoom keys. OnLateUpdate then draws
 * the minimap from that frame's state. When the game unloads, Unloaded clears the minimap,
 * waypoint and map data. Errors from both update paths share one 30 second log throttle.
 */
using System;
using UnityEngine;
using MelonLoader;

[assembly: MelonInfo(typeof(StreetMapMod.StreetMapCore), "Street Map", "1.0.0", "Street Map developers")]

namespace StreetMapMod;

// A little map in the corner of your screen.
//
//  In the corner   the round minimap. Settings: off, size, Range, which corner,
//                  and whether the map faces north or the way you face.
public sealed class StreetMapCore : MelonMod
{
    /// <summary>
    /// These stay null until OnInitializeMelon runs; Minimap reads them with ?? defaults, so it
    /// still works before then.
    /// </summary>
    internal static MelonPreferences_Entry<bool>   Show, HeadingUp, Police, Beam;
    internal static MelonPreferences_Entry<float>  Size, Range;
    internal static MelonPreferences_Entry<string> Corner;
    /// <summary>
    /// Key names are stored as strings and parsed every frame in OnUpdate.
    /// </summary>
    internal static MelonPreferences_Entry<string> ToggleKey, ZoomInKey, ZoomOutKey;

    /// <summary>
    /// Shared by OnUpdate and OnLateUpdate. Starting at -100 means the first error logs at once,
    /// since 0 - (-100) = 100 &gt; 30. After that, at most one warning goes out every 30 seconds.
    /// </summary>
    private static float _warnedAt = -100f;

    public override void OnInitializeMelon() // the mod has started
    {
        // If any step throws, the entries after it stay null and the error is logged once.
        try
        {
            Core.Init(LoggerInstance);
            ElleFen.FortifyApi.Init(this, "StreetMap", "Street Map");
            // Leaving for the main menu runs Unloaded, so stale UI and places from the old scene
            // are dropped.
            ElleFen.FortifyApi.Unloaded += Unloaded;

            var cat = MelonPreferences.GetCategory("StreetMap");
            Show     = cat.CreateEntry<bool>("Minimap", true, "Show the minimap",
                           "The round map in the corner of the screen.");
            Corner   = cat.CreateEntry<string>("Corner", "TopRight", "Minimap corner",
                           "Where the minimap goes: TopRight, TopLeft, BottomRight or BottomLeft.");
            Size     = cat.CreateEntry<float>("Size", 260f, "Minimap size",
                           "How big the minimap is, in pixels on a 1080p screen (140 to 520).");
            Range    = cat.CreateEntry<float>("Range", 180f, "Minimap range (metres)",
                           "How much of the town the minimap shows, side to side (60 to 700).");
            HeadingUp = cat.CreateEntry<bool>("TurnWithYou", true, "Minimap turns with you",
                           "On: the way you face is always up. Off: north is always up.");
            Police    = cat.CreateEntry<bool>("ShowPolice", true, "Show police on the minimap",
                           "Officers close by show as flashing red and blue dots.");
            Beam      = cat.CreateEntry<bool>("PinLight", true, "Light over your pin",
                           "A column of light shines up from your pin so you can see it from across town.");
            ToggleKey = cat.CreateEntry<string>("ToggleKey", "F9", "Show or hide the minimap key",
                           "Turns the minimap on and off.");
            ZoomInKey = cat.CreateEntry<string>("ZoomInKey", "Equals", "Minimap zoom in key",
                           "Shows less of the town, closer up.");
            ZoomOutKey = cat.CreateEntry<string>("ZoomOutKey", "Minus", "Minimap zoom out key",
                           "Shows more of the town.");

            LoggerInstance.Msg("Street Map loaded. Minimap in the corner (F9 hides it), and the Street Map app on your phone.");
        }
        catch (Exception e)
        {
            LoggerInstance.Error("Street Map couldn't start: " + e.Message + ". It needs MelonLoader 0.7 and S1API (Bars fork) 3.2.3 or newer.");
        }
    }

    // back on the main menu: drop the canvas we built and the places list
    private static void Unloaded()
    {
        Minimap.Unload();
        Waypoint.Unload();
        MapData.Reset();
    }

    public override void OnUpdate()
    {
        try
        {
            // the minimap is drawn on the game's own screen and shown or hidden in
            // LateUpdate, after everything has been lit and framed.
            if (!ElleFen.FortifyApi.InGame) return;
            // Runs only in game, and before the key checks below.
            ElleFen.FortifyApi.Frame();
            MapData.Update();
            Waypoint.Update();
            MapPhoneApp.Tick();

            // F9 / = / - only while you're playing, not while typing somewhere
            if (!Typing())
            {
                if (ElleFen.FortifyApi.KeyDown(ElleFen.Keys.Parse(ToggleKey.Value, KeyCode.F9))) Minimap.Toggle();
                // Zoom is applied every frame the key is held, scaled by frame time. At 60 fps, 1
                // - 1/60 * 1.2 = 0.98, so Range shrinks about 2% per frame. Zooming out uses 1.02
                // instead, and Minimap.Zoom clamps the result to 60..700.
                if (ElleFen.FortifyApi.KeyHeld(ElleFen.Keys.Parse(ZoomInKey.Value, KeyCode.Equals))) Minimap.Zoom(1f - Time.unscaledDeltaTime * 1.2f);
                if (ElleFen.FortifyApi.KeyHeld(ElleFen.Keys.Parse(ZoomOutKey.Value, KeyCode.Minus))) Minimap.Zoom(1f + Time.unscaledDeltaTime * 1.2f);
            }
        }
        catch (Exception e)
        {
            if (Time.unscaledTime - _warnedAt > 30f)
            {
                _warnedAt = Time.unscaledTime;
                LoggerInstance.Warning("Street Map: " + e.Message);
            }
        }
    }

    public override void OnLateUpdate()
    {
        // Runs after OnUpdate has moved the map data and waypoint, so the minimap draws this
        // frame's positions.
        try { if (ElleFen.FortifyApi.InGame) Minimap.LateUpdate(); }
        catch (Exception e)
        {
            if (Time.unscaledTime - _warnedAt > 30f)
            {
                _warnedAt = Time.unscaledTime;
                LoggerInstance.Warning("Street Map: " + e.Message);
            }
        }
    }

    private static bool Typing()
    {
        // If the game's property throws, this counts as not typing, so the keys still work.
        try { return Il2CppScheduleOne.GameInput.IsTyping; }
        catch { return false; }
    }
}
