/*
 * Checks the mod's start-up in the runner, its saved settings, its keys, and what happens on going
 * back to the menu. Tests pass a dir when they read UserData files afterwards, and pass prefs to
 * start with given settings.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using static StreetMap.Tests.Play;

namespace StreetMap.Tests;

// The mod's start, its settings and keys, and going back to the menu.
public class StartTests
{
    [Fact]
    public void Runner_shows_the_minimap_top_right_with_the_area_under_it_and_the_app_icon()
    {
        var o = Run("load\nframes 200\ndump\n");
        Assert.Contains("[Street Map] Street Map loaded.", o);
        Assert.Contains("[Street Map] Street Map: town map 1000x1000, 4000 m across, you at (0.50, 0.50).", o);
        var frame = Dumped(o, "Frame").Single();
        // The frame is 260 px wide, the default Size, and its centre is at (1762, 872).
        Assert.Equal((1762f, 872f, 260f), (frame.X, frame.Y, frame.W));
        var area = Dumped(o, "Area").Single();
        Assert.Equal("Centre", area.Text);
        // The area name's Y is below the frame's centre minus half its height, and its X matches
        // the frame's.
        Assert.True(area.Y < frame.Y - frame.H / 2 && area.X == frame.X);
        Assert.Contains(Dumped(o, "Label"), l => l.Path == "Phone/HomeScreen/Icon/Label" && l.Text == "Street Map");
    }

    [Fact]
    public void F9_turns_the_minimap_off_and_on_and_saves_it_with_the_ten_settings()
    {
        var dir = Directory.CreateTempSubdirectory("streetmap").FullName;
        // Frame is dumped twice, once after each F9, so a single Frame means the first press hid
        // the minimap and the second showed it again.
        var o = Run("load\nframes 100\nkey F9\nframes 2\ndump Frame\nprefs\nkey F9\nframes 2\ndump Frame\n", dir: dir);
        Assert.Single(Dumped(o, "Frame"));
        var saved = File.ReadAllLines(Path.Combine(dir, "UserData", "MelonPreferences.cfg"));
        // Takes the lines from the [StreetMap] header up to the first blank line.
        var streetMap = saved.SkipWhile(l => l != "[StreetMap]").Skip(1).TakeWhile(l => l != "").ToArray();
        Assert.Equal(new[] { "Minimap = true", "Corner = \"TopRight\"", "Size = 260", "Range = 180", "TurnWithYou = true",
            "ShowPolice = true", "PinLight = true", "ToggleKey = \"F9\"", "ZoomInKey = \"Equals\"", "ZoomOutKey = \"Minus\"" }, streetMap);
        // The prefs command runs while the minimap is off, so its output holds the false value,
        // while the file ends up holding true.
        Assert.Contains("Minimap = false", o);
        // Without DevKeys no map picture is written.
        Assert.False(File.Exists(Path.Combine(dir, "UserData", "StreetMap_town.png")));
    }

    [Fact]
    public void Zoom_keys_change_the_range_within_60_to_700_m()
    {
        // Equals held for 20 frames zooms in, Equals held for 300 frames reaches the lowest range,
        // and Minus held for 600 frames reaches the highest.
        var o = Run("load\nframes 100\nhold Equals 20\ndump Mask\nhold Equals 300\ndump Mask\nhold Minus 600\ndump Mask\n");
        // The map is 4000 m across and the minimap's 260 px show the range.
        var ranges = Dumped(o, "Map").Select(m => 260f * 4000f / m.W).ToArray();
        // 180 m times 0.98 for each of the 20 frames gives about 120.2 m.
        Assert.Equal(180f * MathF.Pow(0.98f, 20), ranges[0], 0.1f);
        Assert.Equal(new[] { 60f, 700f }, ranges.Skip(1).Select(r => MathF.Round(r, 1)));
    }

    [Fact]
    public void No_key_acts_while_typing()
    {
        var o = Run("load\nframes 100\ntyping on\nkey F9\nhold Minus 60\nframes 2\ndump Mask\ntyping off\nkey F9\nframes 2\ndump Mask\n");
        // Only the first dump shows a Map, so the F9 pressed while typing did nothing and the F9
        // pressed afterwards hid the minimap.
        var shown = Dumped(o, "Map").Single();
        // Holding Minus while typing leaves the default 180 m range, so the map is 260 / 180 *
        // 4000, about 5777.8 px wide.
        Assert.Equal(260f / 180f * 4000f, shown.W, 0.5f);
    }

    [Fact]
    public void ToggleKey_names_the_key_and_an_unreadable_name_falls_back_to_F9()
    {
        // With "m" as the key, F9 does nothing and M hides the minimap, so only the first dump
        // shows a Frame.
        var named = Run("load\nframes 100\nkey F9\nframes 2\ndump Frame\nkey M\nframes 2\ndump Frame\n", prefs: "[StreetMap]\nToggleKey = \"m\"\n");
        Assert.Single(Dumped(named, "Frame"));
        var unreadable = Run("load\nframes 100\nkey F9\nframes 2\ndump Frame\n", prefs: "[StreetMap]\nToggleKey = \"Nope\"\n");
        // "Nope" cannot be read as a key, so F9 works and hides the minimap before the dump.
        Assert.Empty(Dumped(unreadable, "Frame"));
    }

    [Fact]
    public void Back_to_the_menu_drops_minimap_pin_and_places_and_the_next_load_builds_them_again()
    {
        var o = Run(Open + "click Kiosk\nkey Escape\nframes 60\ndump Dist\nmenu\nframes 5\ndump\nload\nframes 100\ndump Dist\ndump Place\n");
        // Before the menu the distance reads the Kiosk pin; after the next load it is empty, so
        // the pin did not survive.
        Assert.Equal(new[] { "Kiosk  30 m", "" }, Dumped(o, "Dist").Select(d => d.Text));
        // The dump taken at the menu lists no Place, and the one after loading again lists a
        // single Place.
        Assert.Single(Dumped(o, "Place"));
        // Once for each load.
        Assert.Equal(2, o.Split('\n').Count(l => l.Contains("minimap on.")));
    }

    [Fact]
    public void DevKeys_logs_the_mapping_and_saves_the_map_picture_as_a_png()
    {
        var dir = Directory.CreateTempSubdirectory("streetmap").FullName;
        var o = Run("load\nframes 10\n", prefs: "[ElleFen]\nDevKeys = true\n", dir: dir);
        // The scales are 1 / 4000 because the town map is 4000 m across, and the player at the
        // origin maps to the centre, 0.5.
        Assert.Contains("Street Map: uv = (0.500000, 0.500000) + (0.000250000, 0.000000000)*x + (0.000000000, 0.000250000)*z", o);
        var png = File.ReadAllBytes(Path.Combine(dir, "UserData", "StreetMap_town.png"));
        Assert.Equal(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, png.Take(8));
        // IHDR: width and height, big-endian.
        Assert.Equal(new byte[] { 0, 0, 3, 232, 0, 0, 3, 232 }, png.Skip(16).Take(8));
    }
}
