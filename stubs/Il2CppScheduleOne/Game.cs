// Stand-in for the game's own assemblies (Il2CppScheduleOne.*): the members the mod reads. The game runner
// (stubs/Game) builds these objects from a town file.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppScheduleOne
{
    public static class GameInput
    {
        public static bool IsTyping { get; internal set; }
    }
}

namespace Il2CppScheduleOne.DevUtilities
{
    // The newest one made is the instance, as the game's Awake sets it.
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected Singleton() => Instance = (T)this;
    }

    public class PlayerSingleton<T> : MonoBehaviour where T : PlayerSingleton<T>
    {
        public static T Instance { get; private set; }
        protected PlayerSingleton() => Instance = (T)this;
    }
}

namespace Il2CppScheduleOne.PlayerScripts
{
    public sealed class Player : MonoBehaviour
    {
        public Player() => Local = this;
        public static Player Local { get; private set; }
        public bool IsSleeping { get; internal set; }
    }

    public sealed class PlayerCamera : DevUtilities.PlayerSingleton<PlayerCamera>
    {
        public int ActiveUIElementCount { get; internal set; }
    }
}

namespace Il2CppScheduleOne.Map
{
    public sealed class MapPositionUtility : DevUtilities.Singleton<MapPositionUtility>
    {
        internal float PixelsPerMetre = 1f;
        public Vector2 GetMapPosition(Vector3 world) => new Vector2(world.x, world.z) * PixelsPerMetre;
    }

    public sealed class POI : MonoBehaviour
    {
        public RectTransform UI, IconContainer;
        public string MainText, DefaultMainText;
    }

    public enum EMapRegion { }

    public sealed class MapRegionData { public string Name; }

    public sealed class Map : DevUtilities.Singleton<Map>
    {
        internal readonly List<(string name, Rect area)> Regions = new();

        // The first region whose rectangle (x, z) holds the point.
        public EMapRegion GetRegionFromPosition(Vector3 p)
            => (EMapRegion)System.Math.Max(0, Regions.FindIndex(r => p.x >= r.area.x && p.x <= r.area.x + r.area.width
                                                               && p.z >= r.area.y && p.z <= r.area.y + r.area.height));

        public MapRegionData GetRegionData(EMapRegion region)
            => (int)region < Regions.Count ? new MapRegionData { Name = Regions[(int)region].name } : null;
    }

    public sealed class FoliageRustleSound : MonoBehaviour { }
}

namespace Il2CppScheduleOne.UI
{
    public sealed class HUD : DevUtilities.Singleton<HUD>
    {
        public Canvas canvas;
    }
}

namespace Il2CppScheduleOne.UI.Phone.Map
{
    public sealed class MapApp : DevUtilities.PlayerSingleton<MapApp>
    {
        public Sprite MainMapSprite;
        public Image BackgroundImage;
        public RectTransform ContentRect, PoIContainer;
    }
}

namespace Il2CppScheduleOne.Police
{
    public sealed class PoliceOfficer : MonoBehaviour
    {
        public static readonly List<PoliceOfficer> Officers = new();

        public PoliceOfficer()
        {
            Officers.RemoveAll(o => o == null);
            Officers.Add(this);
        }
    }
}

namespace Il2CppScheduleOne.Instancing
{
    public sealed class InstancingManager : MonoBehaviour
    {
        public readonly List<InstanceObjectData> BackedInstanceObjects = new();
    }

    public sealed class InstanceObjectData
    {
        public string Id;
        public Texture2D PositionData;
        public int InstanceCount;
    }
}
