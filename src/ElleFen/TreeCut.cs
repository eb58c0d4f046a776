using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2CppScheduleOne.Map;

namespace ElleFen
{
    /// <summary>Clears trees off game-owned lots by zeroing the alpha channel of the tree-position
    /// masks the game feeds its instancing shader -- the trees simply stop being planted there.
    ///
    /// Clearings are registered by key and shared between mods.
    /// Everything here dies with the game; the next boot builds it again.</summary>
    internal static class TreeCut
    {
        private static readonly Dictionary<string, (Vector3 centre, float radius)> Clearings
            = new Dictionary<string, (Vector3, float)>();

        /// <summary>texture instance id -> (texture, pristine bytes, tree count these bytes cover).
        /// Only ever touches the count it captured, so a later-loading tree table of another
        /// instance group is left alone.</summary>
        private static readonly Dictionary<int, (Texture2D tex, byte[] original, int count)> Textures
            = new Dictionary<int, (Texture2D, byte[], int)>();

        /// <summary>Trees the game carries as real scene objects.</summary>
        private static readonly List<GameObject> Trunks = new List<GameObject>();

        private static bool _dirty;

        /// <summary>Add or move a clearing and re-cut. Cheap when nothing has changed.</summary>
        public static void Add(string key, Vector3 centre, float radius)
        {
            if (key == null) return;
            // The same key replaces the earlier clearing rather than adding a second one.
            Clearings[key] = (centre, radius);
            _dirty = true;
        }

        /// <summary>Forget a clearing. The freed trees come back on the next cut.</summary>
        public static void Remove(string key)
        {
            if (key != null && Clearings.Remove(key))
            {
                _dirty = true;
            }
        }

        /// <summary>Cut anything that needs cutting. Hooked to the game's Update.</summary>
        public static void Update()
        {
            if (!_dirty) return;
            // Any number of Add or Remove calls in one frame lead to a single Apply.
            _dirty = false;
            Apply();
        }

        private static bool Cleared(float x, float z, float pad)
        {
            foreach (var (centre, radius) in Clearings.Values)
            {
                var dx = x - centre.x;
                var dz = z - centre.z;
                var r = radius + pad;
                // Only x and z are compared, so height never matters. Squares avoid a square root,
                // and a tree exactly on r stays.
                if (dx * dx + dz * dz < r * r) return true;
            }
            return false;
        }

        private static void Apply()
        {
            int zeroed = 0;
            int trunks = 0;
            try
            {
                Find();
                foreach (var pair in Textures)
                {
                    var (tex, original, count) = pair.Value;
                    if (tex == null) continue;

                    // Each RGBAFloat texel is 16 bytes, or four floats per tree: x, y, z, then
                    // alpha at index 3.
                    var px = new float[original.Length / 4];
                    // The cut always starts from the pristine bytes, so trees freed by a removed
                    // or shrunk clearing come back without a separate undo.
                    Buffer.BlockCopy(original, 0, px, 0, original.Length);

                    for (int t = 0; t < count; t++)
                    {
                        int i = t * 4;
                        // Zero alpha in the pristine data means no tree is there, so it is not
                        // counted.
                        if (px[i + 3] <= 0f) continue;
                        var wx = px[i];
                        var wz = px[i + 2];
                        // A tree counts when it lies within radius + 2.5. With radius 10, one 12
                        // units from the centre is cleared.
                        if (!Cleared(wx, wz, 2.5f)) continue;
                        px[i + 3] = 0f;
                        zeroed++;
                    }

                    var data = new byte[original.Length];
                    Buffer.BlockCopy(px, 0, data, 0, data.Length);
                    tex.LoadRawTextureData(new Il2CppStructArray<byte>(data));
                    tex.Apply(false, false);
                }

                // Bring back every trunk hidden last time before rescanning. FindObjectsOfType
                // skips inactive objects, so otherwise a trunk outside the new clearings would
                // stay hidden.
                foreach (var t in Trunks)
                {
                    if (t != null) t.SetActive(true);
                }
                Trunks.Clear();

                if (Clearings.Count > 0)
                {
                    foreach (var audio in UnityEngine.Object.FindObjectsOfType<FoliageRustleSound>())
                    {
                        if (audio == null) continue;
                        if (!audio.name.StartsWith("Tree", StringComparison.OrdinalIgnoreCase)) continue;
                        var p = audio.transform.position;
                        if (!Cleared(p.x, p.z, 2.5f)) continue;
                        audio.gameObject.SetActive(false);
                        Trunks.Add(audio.gameObject);
                        trunks++;
                    }
                }
            }
            catch (Exception e)
            {
                // The dirty flag is already clear, so nothing retries until the next Add or
                // Remove. Textures written before the failure keep their cut.
                FortifyApi.Log($"Trees: couldn't clear the lot ({e.Message}).");
                return;
            }

            if (Clearings.Count > 0)
            {
                FortifyApi.Log($"Trees: {zeroed} tree(s) cleared off the lot ({trunks} trunk(s)).");
            }
        }

        private static void Find()
        {
            // Every tree instance group carries a PositionData mask. This never assumes
            // the game's counts -- it takes them off the live data.
            //
            // The mask is on the data list the InstancingManager keeps of every instance object.
            var refs = new List<Il2CppScheduleOne.Instancing.InstanceObjectData>();
            try
            {
                var mgr = UnityEngine.Object.FindObjectOfType<Il2CppScheduleOne.Instancing.InstancingManager>();
                var list = mgr != null ? mgr.BackedInstanceObjects : null;
                for (int i = 0; list != null && i < list.Count; i++)
                {
                    var d = list[i];
                    if (d != null) refs.Add(d);
                }
            }
            catch { /* nothing */ }

            foreach (var d in refs)
            {
                try
                {
                    if ((d.Id ?? "").IndexOf("tree", StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var tex = d.PositionData;
                    if (tex == null || !tex.isReadable || tex.format != TextureFormat.RGBAFloat) continue;

                    int key = tex.GetInstanceID();
                    // Skipping textures already captured also keeps the pristine copy pristine.
                    // Reading the bytes again after a cut would capture the zeroed alphas as the
                    // original.
                    if (Textures.ContainsKey(key)) continue; // another group of the same table

                    var raw = tex.GetRawTextureData();
                    var bytes = new byte[raw.Length];
                    // The bytes are copied one by one into a managed array, which is kept for
                    // later restores.
                    for (int i = 0; i < bytes.Length; i++) bytes[i] = raw[i];

                    // The count is capped at the texels actually present, so t * 4 + 3 in Apply
                    // stays inside the array. A 1024-byte table holds at most 64 trees.
                    Textures[key] = (tex, bytes, Math.Min(d.InstanceCount, bytes.Length / 16));
                }
                catch { /* a group without a readable table is simply not a tree group */ }
            }
        }

        /// <summary>Everything back, as the game built it.</summary>
        public static void Reset()
        {
            try
            {
                foreach (var pair in Textures)
                {
                    var (tex, original, _) = pair.Value;
                    if (tex == null) continue;
                    // Write the captured pristine bytes back. Clearing Textures afterwards makes
                    // the next cut capture afresh.
                    tex.LoadRawTextureData(new Il2CppStructArray<byte>(original));
                    tex.Apply(false, false);
                }
            }
            catch { /* nothing */ }
            foreach (var t in Trunks)
            {
                if (t != null) t.SetActive(true);
            }
            Trunks.Clear();
            Textures.Clear();
            Clearings.Clear();
            _dirty = false;
        }
    }
}
