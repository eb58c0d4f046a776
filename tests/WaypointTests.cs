/*
 * Checks the pin as its text in the app, its distance on the minimap, its mark, route dots and rim
 * arrow, and the light column over it in the world. Every test opens the app, sets the pin by
 * tapping or picking a place, and most press Escape to return to the minimap before dumping it.
 */
using System.Linq;
using Xunit;
using static StreetMap.Tests.Play;

namespace StreetMap.Tests;

// The pin, its route and the light over it, as the minimap and the phone app show them.
public class WaypointTests
{
    /// <summary>
    /// The colour of the route dots, used to pick them out from other marks.
    /// </summary>
    const string RouteRed = "1.00,0.35,0.30,0.95";

    [Fact]
    public void A_pin_dropped_300_m_away_reads_so_in_the_app_and_on_the_minimap()
    {
        // The tap is 300 AppMetre pixels right of the view centre, so the pin is 300 m east.
        var o = Run(Open + $"tap {ViewX + 300 * AppMetre} {ViewY}\nframes 40\ndump PinText\nkey Escape\nframes 60\ndump Dist\n");
        Assert.Equal("Pin: dropped on the map, 300 m away.", Dumped(o, "PinText").Single().Text);
        Assert.Equal("300 m", Dumped(o, "Dist").Single().Text);
    }

    [Fact]
    public void A_picked_place_gives_its_name_and_1500_m_reads_1_5_km()
    {
        var o = Run(Open + "click Far Shop\ndump PinText\nkey Escape\nframes 60\ndump Dist\n");
        // 1500 m is shown in kilometres with one decimal.
        Assert.Equal("Pin: Far Shop, 1.5 km away.", Dumped(o, "PinText").Single().Text);
        Assert.Equal("Far Shop  1.5 km", Dumped(o, "Dist").Single().Text);
    }

    [Fact]
    public void A_pin_inside_the_minimap_shows_at_its_spot_with_route_dots_and_far_away_the_rim_arrow()
    {
        var near = Run(Open + "click Kiosk\nkey Escape\nframes 60\ndump Frame\n");
        var pin = Dumped(near, "Pin").Single();
        // Its tip, 10% up the 26 px pin, is on the spot 30 m east of you.
        Assert.Equal((1762 + 30 * MiniMetre, 872f), (pin.X, pin.Y - 0.4f * 26), new Near());
        var dots = Dumped(near, "M").Where(m => m.Colour == RouteRed).ToList();
        // Five dots lie on the line from the minimap's centre up to the pin, all at the centre's
        // height.
        Assert.Equal(5, dots.Count);
        Assert.All(dots, d => Assert.True(d.Y == 872f && d.X >= 1762f && d.X < pin.X));
        Assert.Empty(Dumped(near, "PinEdge"));

        var far = Run(Open + "click Far Shop\nkey Escape\nframes 60\ndump Frame\n");
        Assert.Empty(Dumped(far, "Pin"));
        var edge = Dumped(far, "PinEdge").Single();
        // Far Shop is too far for the minimap, so an arrow points to it 139 px right of the
        // centre, past the 130 px half-width, turned -90 degrees.
        Assert.Equal((1762f + 139, 872f, -90f), (edge.X, edge.Y, edge.Rot));
    }

    [Fact]
    public void Clear_pin_hides_pin_dots_and_text()
    {
        var o = Run(Open + "click Kiosk\nclick Clear pin\ndump PinText\nkey Escape\nframes 60\ndump Frame\n");
        Assert.Equal("No pin. Tap the map or pick a place.", Dumped(o, "PinText").Single().Text);
        Assert.Empty(Dumped(o, "Pin"));
        Assert.Empty(Dumped(o, "PinEdge"));
        Assert.DoesNotContain(Dumped(o, "M"), m => m.Colour == RouteRed);
        // The Dist text stays, but empty.
        Assert.Equal("", Dumped(o, "Dist").Single().Text);
    }

    [Fact]
    public void The_light_column_stands_at_the_pin_only_while_PinLight_is_on()
    {
        var on = Run(Open + "click Kiosk\ndump SM_PinLight\nclick Clear pin\ndump SM_PinLight\n");
        // Exactly one light line is printed, from the first dump, so Clear pin removed the light;
        // it stands over the Kiosk at 30 m east.
        Assert.Equal(new[] { "SM_PinLight  at 30.0,60.0,0.0  scale 0.5,60.0,0.5" }, on.Split('\n').Where(l => l.StartsWith("SM_PinLight")));
        var off = Run(Open + "click Kiosk\ndump SM_PinLight\n", prefs: "[StreetMap]\nPinLight = false\n");
        Assert.DoesNotContain("SM_PinLight", off);
    }
}
