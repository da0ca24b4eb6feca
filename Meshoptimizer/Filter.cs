using Unity.Burst;
using Unity.Collections;
using Unity.Mathematics;

namespace Meshoptimizer
{
    /// <summary>
    /// Selects the post-decoding step that restores filtered values. Undefined is the first member,
    /// so a default-initialized field reads as unset rather than as None; members are numbered by
    /// declaration order, so inserting one shifts the later values.
    /// </summary>
    public enum Filter
    {
        /// <summary>
        /// Placeholder value for an unset filter type.
        /// </summary>
        Undefined,
        
        /// <summary>
        /// No filtering applied.
        /// </summary>
        None,
        
        /// <summary>
        /// Octahedral encoding filter for unit vectors such as normals and tangents.
        /// </summary>
        Octahedral,
        
        /// <summary>
        /// Quaternion filter for rotation data.
        /// </summary>
        Quaternion,
        
        /// <summary>
        /// Exponential filter for floating point data.
        /// </summary>
        Exponential
    }
}
