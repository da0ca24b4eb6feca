// Stand-in for NavMeshPlus (2D navmesh building): settings are data only; nothing is baked here: a build yields an empty
// NavMeshData (no polygons) at once, on which UnityEngine.AI's queries find no path and no point.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace NavMeshPlus.Components
{
    public enum CollectObjects { All, Volume, Children, MarkedWithModifier }

    public class NavMeshSurface : MonoBehaviour
    {
        public CollectObjects collectObjects { get; set; }
        public LayerMask layerMask { get; set; } = -1;
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public Vector3 center { get; set; }
        public NavMeshCollectGeometry useGeometry { get; set; }
        public int defaultArea { get; set; }
        public bool hideEditorLogs { get; set; }
        public bool overrideVoxelSize { get; set; }
        public float voxelSize { get; set; }
        public float minRegionArea { get; set; }
        public bool ignoreNavMeshAgent { get; set; } = true;
        public bool ignoreNavMeshObstacle { get; set; } = true;
        public NavMeshData navMeshData { get; set; }

        public AsyncOperation BuildNavMeshAsync()
        {
            navMeshData = new NavMeshData { name = name };
            var op = new AsyncOperation();
            op.Completar();
            return op;
        }
    }

    public class NavMeshModifier : MonoBehaviour
    {
        public bool overrideArea { get; set; }
        public int area { get; set; }
        public bool ignoreFromBuild { get; set; }
    }
}

namespace NavMeshPlus.Extensions
{
    public class CollectSources2d : MonoBehaviour { }

    public class RootSources2d : MonoBehaviour
    {
        public List<GameObject> RootSources { get; set; } = new List<GameObject>();
    }
}
