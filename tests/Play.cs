using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace StreetMap.Tests;

// What `dump` prints of one UI object.
public sealed record Ui(string Path, float X, float Y, float W, float H, float Rot, string Colour, string Text)
{
    public string Name => Path[(Path.LastIndexOf('/') + 1)..];
}

// Plays the game runner as a user does: its own process, commands typed in, what it prints read back.
public static class Play
{
    // 1000 map pixels over 4000 m. On the minimap (260 px for 180 m) a metre is 1.444 px; in the phone app,
    // opened at zoom 2.5, 0.5346 px. The map view's middle is at 757.7, 540 on the screen.
    public const string Town = """
        map 1000 4000
        region Centre -100 -100 100 100
        region "North Side" -2000 100 2000 2000
        place Kiosk 30 0
        place "Far Shop" 1500 0
        police 0 40
        police 0 -300
        player 0 0
        """;

    public const float ViewX = 757.7f, ViewY = 540f, AppMetre = 2138.5f / 4000f, MiniMetre = 260f / 180f;
    public const string Open = "load\nframes 60\nclick Street Map\nframes 30\n";

    public static string Run(string commands, string town = Town, string prefs = null, string dir = null)
    {
        dir ??= Directory.CreateTempSubdirectory("streetmap").FullName;
        if (prefs != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "UserData"));
            File.WriteAllText(Path.Combine(dir, "UserData", "MelonPreferences.cfg"), prefs);
        }
        File.WriteAllText(Path.Combine(dir, "town.txt"), town);
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Game.dll"));
        start.ArgumentList.Add("town.txt");
        using var game = Process.Start(start);
        game.StandardInput.Write(commands);
        game.StandardInput.Close();
        var output = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        return output;
    }

    static readonly Regex Line = new(@"^(.+?)  at (\S+),(\S+)  size (\S+)x(\S+)  rot (\S+)(?:  colour (\S+))?(?:  ""(.*)"")?$");

    // Every dumped UI object of that name, in the order printed.
    public static List<Ui> Dumped(string output, string name) => output.Split('\n')
        .Select(l => Line.Match(l.TrimEnd('\r'))).Where(m => m.Success)
        .Select(m => new Ui(m.Groups[1].Value, F(m, 2), F(m, 3), F(m, 4), F(m, 5), F(m, 6), m.Groups[7].Value, m.Groups[8].Value))
        .Where(u => u.Name == name).ToList();

    static float F(Match m, int i) => float.Parse(m.Groups[i].Value, CultureInfo.InvariantCulture);
}

// Screen positions agree to a tenth of a pixel, as dump rounds them.
public sealed class Near : System.Collections.Generic.IEqualityComparer<(float, float)>
{
    public bool Equals((float, float) a, (float, float) b) => Math.Abs(a.Item1 - b.Item1) <= 0.06f && Math.Abs(a.Item2 - b.Item2) <= 0.06f;
    public int GetHashCode((float, float) a) => 0;
}
