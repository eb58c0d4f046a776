/*
 * Checks TreeCut against the runner's game objects directly, without a script. A lot is added or
 * removed under a name, and the change shows from the next frame on. The test reads each tree
 * instance's alpha back from its position texture.
 */
using System;
using System.IO;
using System.Linq;
using ElleFen;
using Il2CppScheduleOne.Instancing;
using Il2CppScheduleOne.Map;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace StreetMap.Tests;

// Nothing in the mod clears a lot itself (other mods register clearings), so this drives the runner in-process.
public class TreeCutTests
{
    [Fact]
    public void Add_clears_trees_within_radius_and_2_5_m_and_hides_trunks_next_frame_Remove_and_Reset_bring_them_back()
    {
        var town = Path.Combine(Directory.CreateTempSubdirectory("streetmap").FullName, "town.txt");
        // The trees stand 5, 12, 12.6 and 40 m from the origin, and the trunks 8 and 30 m.
        File.WriteAllText(town, "map 100 100\nplayer 0 0\ntree 5 0\ntree 12 0\ntree 0 12.6\ntree 40 0\ntrunk 8 0\ntrunk 30 0\n");
        var game = new Game.Runner(town);
        game.Do("load");
        game.Do("frames 1");
        var tex = Object.FindObjectOfType<InstancingManager>().BackedInstanceObjects[0].PositionData;
        var trunks = Object.FindObjectsOfType<FoliageRustleSound>();
        float[] Alpha()
        {
            var raw = tex.GetRawTextureData();
            var bytes = new byte[raw.Length];
            // The raw data is copied byte by byte into a managed array so BitConverter can read
            // it.
            for (int i = 0; i < bytes.Length; i++) bytes[i] = raw[i];
            // Each instance takes 16 bytes, and its fourth float, at offset 12, is the alpha.
            return Enumerable.Range(0, 4).Select(t => BitConverter.ToSingle(bytes, t * 16 + 12)).ToArray();
        }

        TreeCut.Add("lot", Vector3.zero, 10f);
        // Adding a lot changes nothing until a frame has run.
        Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Alpha());
        game.Do("frames 1");
        // With a 10 m radius, trees within 12.5 m are cleared: those at 5 and 12 m but not the one
        // at 12.6 m. The trunk at 8 m is hidden and the one at 30 m is not.
        Assert.Equal(new[] { 0f, 0f, 1f, 1f }, Alpha());
        Assert.Equal(new[] { false, true }, trunks.Select(t => t.gameObject.activeSelf));

        TreeCut.Remove("lot");
        game.Do("frames 1");
        Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Alpha());
        Assert.All(trunks, t => Assert.True(t.gameObject.activeSelf));

        TreeCut.Add("lot", new Vector3(40, 0, 0), 1f);
        game.Do("frames 1");
        // A 1 m lot at (40, 0, 0) clears the fourth tree.
        Assert.Equal(0f, Alpha()[3]);
        game.Do("menu");
        // Going back to the menu restores every tree at once, without waiting for a frame.
        Assert.Equal(new[] { 1f, 1f, 1f, 1f }, Alpha());
    }
}
