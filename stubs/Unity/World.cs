// Stand-in for Unity (UnityEngine, UnityEngine.AI): primitives with a renderer and collider, and a nav mesh
// that is flat and open, so a path runs straight from its start to its end.
namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Collider : Component { }
    public class Material : Object { public Color color { get; set; } = Color.white; }

    public class Renderer : Component
    {
        Material _material;
        public Material material => _material ??= new Material();
    }

    public sealed partial class GameObject
    {
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<Renderer>();
            g.AddComponent<Collider>();
            return g;
        }
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = System.Array.Empty<Vector3>();
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { sourcePosition, targetPosition };
            return true;
        }
    }
}
