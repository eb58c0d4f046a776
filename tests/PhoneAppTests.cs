/*
 * Drives the phone map app through scripted input with the runner from Play and checks what it
 * draws. Each test builds a script of commands on top of Open, hands it to Run, and reads the text
 * Run returns. Dumped picks the named items out of that text, each with its position, size, text
 * and path. Near compares positions within a tolerance.
 */
using System.Linq;
using Xunit;
using static StreetMap.Tests.Play;

namespace StreetMap.Tests;

public class PhoneAppTests
{
    [Fact]
    public void The_app_opens_centred_on_you_zoomed_with_your_arrow_places_and_where_you_are()
    {
        var o = Run(Open + "dump SMPanel\n");
        // The content is centred on the view at the default zoom, and the Me arrow sits on that
        // same centre.
        var content = Dumped(o, "SMContent").Single();
        Assert.Equal((ViewX, ViewY, 2138.5f), (content.X, content.Y, content.W));
        var me = Dumped(o, "Me").Single();
        Assert.Equal((ViewX, ViewY), (me.X, me.Y));
        var places = Dumped(o, "Place").Where(p => p.Path.Contains("SMMarks")).ToList();
        Assert.Equal(2, places.Count);
        // The Kiosk mark is 30 m east of you, so it sits 30 AppMetre pixels right of the view
        // centre at the same height.
        Assert.Equal((ViewX + 30 * AppMetre, ViewY), (places[0].X, places[0].Y), new Near());
        Assert.Equal("You're in <b>Centre</b>.", Dumped(o, "Where").Single().Text);
        // Only the first line of each name row is compared; the text is split on a literal
        // backslash-n.
        Assert.Equal(new[] { "Kiosk", "Far Shop" }, Dumped(o, "Name").Select(n => n.Text.Split("\\n")[0]));
    }

    [Fact]
    public void The_list_keeps_one_row_a_name_nearest_first_and_at_most_60()
    {
        // Dup stands at 1 m and again at 50 m, and P1 to P70 stand at 10 m steps to the west, so
        // 72 places are offered to the list.
        var town = "map 1000 4000\nplayer 0 0\nplace Dup 1 0\nplace Dup 50 0\n"
                 + string.Concat(Enumerable.Range(1, 70).Select(i => $"place \"P{i}\" {-10 * i} 0\n"));
        var names = Dumped(Run(Open + "dump SMList\n", town), "Name").Select(n => n.Text.Split("\\n")[0]).ToList();
        // Nearest first gives Dup at 1 m, then P1 at 10 m, P2 at 20 m and so on. The second Dup is
        // dropped because its name is already listed, and the list stops after 60 rows, at P59.
        Assert.Equal(new[] { "Dup" }.Concat(Enumerable.Range(1, 59).Select(i => $"P{i}")), names);
        var none = Dumped(Run(Open + "dump SMList\n", "map 1000 4000\nplayer 0 0\n"), "None").Single();
        Assert.Equal("No places on the map yet.", none.Text);
    }

    [Fact]
    public void Zoom_buttons_and_the_wheel_zoom_dragging_pans_without_a_pin_and_Me_centres_again()
    {
        var o = Run(Open + "click +\ndump SMContent\nclick -\ndrag 700 500 600 400\ndump SMContent\nwheel 1\ndump SMContent\nclick Me\ndump SMContent\ndump PinText\n");
        var c = Dumped(o, "SMContent");
        // One click on + makes the content 1.5 times as wide, 3207.75 px.
        Assert.Equal(2138.5f * 1.5f, c[0].W, 0.1f);
        // The click on - returns to 2138.5 px, and dragging from (700, 500) to (600, 400) moves
        // the content by the same (-100, -100).
        Assert.Equal((ViewX - 100, ViewY - 100, 2138.5f), (c[1].X, c[1].Y, c[1].W));
        // One step of the wheel makes it 1.25 times as wide, 2673.125 px.
        Assert.Equal(2138.5f * 1.25f, c[2].W, 0.1f);
        Assert.Equal((ViewX, ViewY), (c[3].X, c[3].Y));
        Assert.Equal("No pin. Tap the map or pick a place.", Dumped(o, "PinText").Single().Text);
    }

    [Fact]
    public void Tapping_the_map_drops_the_pin_where_tapped_and_outside_it_or_on_a_button_over_it_drops_none()
    {
        // After Clear pin, one tap lands outside the map and one lands on a button over it, and
        // neither may drop a pin.
        var o = Run(Open + "tap 1000 400\nframes 2\ndump Pin\nclick Clear pin\ntap 1400 300\ntap 1128 882\nframes 40\ndump PinText\n");
        var pin = Dumped(o, "Pin").Single();
        // The pin's tip lies 0.4 of its height below its centre, so subtracting that gives the
        // tapped point.
        Assert.Equal((1000f, 400f), (pin.X, pin.Y - 0.4f * pin.H), new Near());
        Assert.Equal("No pin. Tap the map or pick a place.", Dumped(o, "PinText").Single().Text);
    }

    [Fact]
    public void Picking_a_place_pins_it_by_name_and_centres_the_map_on_it()
    {
        // The map is dragged first, so the centring checked below is done by the pick and not left
        // over from opening the app.
        var o = Run(Open + "drag 700 500 600 400\nclick Kiosk\nframes 40\ndump SMMarks\ndump PinText\n");
        Assert.Equal("Pin: Kiosk, 30 m away.", Dumped(o, "PinText").Single().Text);
        var pin = Dumped(o, "Pin").Single();
        Assert.Equal((ViewX, ViewY), (pin.X, pin.Y - 0.4f * pin.H), new Near());
        Assert.Contains(Dumped(o, "Place"), p => (p.X, p.Y) == (ViewX, ViewY));
    }
}
