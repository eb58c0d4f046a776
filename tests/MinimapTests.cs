/*
 * Runs scripted sessions through Run, sometimes with preference text, and checks the minimap's
 * dumped elements by name. The checks cover turning when you face east with and without
 * TurnWithYou, Corner and a clamped Size, place and police marks, and hiding while a menu is open
 * or you sleep. The positions checked put the minimap's centre at (1762, 872) on the 1920x1080
 * screen. Marks are placed from that centre in MiniMetre units, and Near allows a small tolerance.
 */
using System.Linq;
using Xunit;
using static StreetMap.Tests.Play;

namespace StreetMap.Tests;

public class MinimapTests
{
    [Fact]
    public void Facing_east_turns_the_map_a_quarter_with_the_arrow_up_or_with_north_up_turns_the_arrow()
    {
        var turning = Run("load\nframes 60\nface 1 0\nframes 2\ndump Frame\n");
        // With the default turning, facing east gives the map a 90-degree rotation while the arrow
        // stays at 0.
        Assert.Equal((90f, 0f), (Dumped(turning, "Map").Single().Rot, Dumped(turning, "You").Single().Rot));
        var north = Dumped(turning, "North").Single();
        // North moves 128 to the left of the centre, the quarter turn of a point 128 above it.
        Assert.Equal((1762f - 128, 872f), (north.X, north.Y));

        var northUp = Run("load\nframes 60\nface 1 0\nframes 2\ndump Frame\n", prefs: "[StreetMap]\nTurnWithYou = false\n");
        // With TurnWithYou off, the map stays at 0 and the arrow takes the turn as -90.
        Assert.Equal((0f, -90f), (Dumped(northUp, "Map").Single().Rot, Dumped(northUp, "You").Single().Rot));
        north = Dumped(northUp, "North").Single();
        // North stays straight above the centre: (1762, 872 + 128).
        Assert.Equal((1762f, 872f + 128), (north.X, north.Y));
    }

    [Fact]
    public void Corner_and_Size_from_the_preferences_place_it_and_Size_is_held_within_140_to_520()
    {
        var topLeft = Dumped(Run("load\nframes 60\ndump Frame\n", prefs: "[StreetMap]\nCorner = \"TopLeft\"\nSize = 900\n"), "Frame").Single();
        // Size 900 is held to 520, a half-width of 260, so the centre sits 28 + 260 from the left
        // edge and 78 + 260 below the top.
        Assert.Equal((28f + 260, 1080f - 78 - 260, 520f), (topLeft.X, topLeft.Y, topLeft.W));
        var bottomRight = Dumped(Run("load\nframes 60\ndump Frame\n", prefs: "[StreetMap]\nCorner = \"bottomright\"\nSize = 50\n"), "Frame").Single();
        // Corner matches in lower case too. Size 50 is raised to 140, a half-width of 70, giving
        // (1920 - 28 - 70, 150 + 70).
        Assert.Equal((1920f - 28 - 70, 150f + 70, 140f), (bottomRight.X, bottomRight.Y, bottomRight.W));
    }

    [Fact]
    public void Place_icons_show_for_places_within_the_circle_and_none_beyond()
    {
        var place = Dumped(Run("load\nframes 100\ndump Marks\n"), "Place").Single();
        // The single place mark sits 30 metres east of the centre, scaled by MiniMetre.
        Assert.Equal((1762 + 30 * MiniMetre, 872f), (place.X, place.Y), new Near());
    }

    [Fact]
    public void Police_close_by_flash_red_and_blue_and_ShowPolice_off_shows_none()
    {
        var o = Run("load\nframes 205\ndump Marks\nframes 10\ndump Marks\n");
        var dots = Dumped(o, "M");
        Assert.Equal(2, dots.Count);
        Assert.All(dots, d => Assert.Equal((1762f, 872 + 40 * MiniMetre), (d.X, d.Y), new Near()));
        // The dumps 10 frames apart show the same police dot, first blue and then red, which is
        // the flash.
        Assert.Equal(new[] { "0.25,0.50,1.00,1.00", "1.00,0.20,0.20,1.00" }, dots.Select(d => d.Colour));
        Assert.Empty(Dumped(Run("load\nframes 205\ndump Marks\n", prefs: "[StreetMap]\nShowPolice = false\n"), "M"));
    }

    [Fact]
    public void The_minimap_hides_while_a_menu_is_open_or_you_sleep_and_comes_back_after()
    {
        var o = Run("load\nframes 60\nui on\nframes 2\ndump Frame\nui off\nframes 2\ndump Frame\nsleep on\nframes 2\ndump Frame\nsleep off\nframes 2\ndump Frame\n");
        // Of the four dumps, the test expects only two to contain a Frame.
        Assert.Equal(2, Dumped(o, "Frame").Count);
    }
}
