using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using Il2CppScheduleOne.PlayerScripts;

namespace StreetMapMod;

// Your pin, the walking route to it, and a column of light over it.
internal static class Waypoint
{
    public static bool Set { get; private set; }
    public static Vector3 Pos { get; private set; }
    /// <summary>
    /// The place's name, or null for a pin dropped on the map.
    /// </summary>
    public static string Label { get; private set; }
    /// <summary>
    /// The corners of the walk from you to the pin. Empty when there is no path, and Minimap then
    /// uses the straight line.
    /// </summary>
    public static readonly List<Vector3> Route = new();
    public static float RouteLength { get; private set; }

    private static float _routeAt = -10f;
    private static GameObject _beam;

    public static void Place(Vector3 pos, string label = null)
    {
        Pos = pos;
        Label = label;
        Set = true;
        // A new pin gets its route on the next Update.
        _routeAt = -10f;
    }

    public static void Clear()
    {
        Set = false;
        Label = null;
        Route.Clear();
        RouteLength = 0f;
    }

    public static void Update()
    {
        bool beam = Set && (StreetMapCore.Beam?.Value ?? true);
        if (beam && _beam == null) _beam = MakeBeam();
        if (_beam != null)
        {
            _beam.SetActive(beam);
            // The cylinder is 2 m tall at scale 1, so this one reaches 120 m up from the pin.
            if (beam) _beam.transform.position = Pos + Vector3.up * 60f;
        }

        // The nav mesh is asked at most once a second.
        if (!Set || Time.unscaledTime - _routeAt < 1f) return;
        _routeAt = Time.unscaledTime;
        Route.Clear();
        RouteLength = 0f;
        var me = Player.Local;
        if (me == null) return;
        var path = new NavMeshPath();
        if (!NavMesh.CalculatePath(me.transform.position, Pos, NavMesh.AllAreas, path)) return;
        var corners = path.corners;
        for (int i = 0; i < corners.Length; i++)
        {
            if (i > 0) RouteLength += Vector3.Distance(corners[i - 1], corners[i]);
            Route.Add(corners[i]);
        }
    }

    private static GameObject MakeBeam()
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        go.name = "SM_PinLight";
        // Light only: nothing bumps into it.
        Object.Destroy(go.GetComponent<Collider>());
        go.transform.localScale = new Vector3(0.5f, 60f, 0.5f);
        go.GetComponent<Renderer>().material.color = new Color(1f, 0.30f, 0.25f, 0.45f);
        return go;
    }

    // back on the main menu: no pin, no route, no light
    public static void Unload()
    {
        Clear();
        if (_beam != null) Object.Destroy(_beam);
        _beam = null;
    }
}
