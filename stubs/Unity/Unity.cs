// Stand-in for Unity.Burst, Unity.Collections, Unity.Mathematics and Unity.Jobs: one small type each so the namespaces the code names exist; jobs run nowhere.
using System;

namespace Unity.Burst
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method)]
    public class BurstCompileAttribute : Attribute { }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Mathematics
{
    public static class math
    {
        public const float PI = 3.14159265f;
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public static void ScheduleBatchedJobs() { }
    }
}
