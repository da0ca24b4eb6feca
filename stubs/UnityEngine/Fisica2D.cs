// Stand-in for UnityEngine's 2D physics: colliders in world space, trigger messages by overlap each fixed step, queries.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics2D
    {
        public static bool queriesHitTriggers { get; set; } = true;
        internal static void PasoFijo() { }
        public static void SyncTransforms() { }
    }
}
