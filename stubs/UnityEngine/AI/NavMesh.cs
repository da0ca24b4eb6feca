// Stand-in for UnityEngine.AI: there is no baked navmesh here (a NavMeshPlus build yields no polygons), so the queries answer
// as Unity's do with no navmesh data: no path (invalid, no corners) and no point to sample.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }
    public enum NavMeshCollectGeometry { RenderMeshes, PhysicsColliders }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public void ClearCorners() { corners = new Vector3[0]; status = NavMeshPathStatus.PathInvalid; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public sealed class NavMeshData : Object { }

    public class NavMeshAgent : Behaviour
    {
        public bool updateRotation { get; set; } = true;
        public bool updateUpAxis { get; set; } = true;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        static readonly string[] areas = { "Walkable", "Not Walkable", "Jump" };

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            path.ClearCorners();
            return false;
        }
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity) };
            return false;
        }
        public static int GetAreaFromName(string areaName) => System.Array.IndexOf(areas, areaName);
    }
}
