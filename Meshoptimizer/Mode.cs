namespace Meshoptimizer
{
    /// <summary>
    /// Selects which codec decodes a stream. Undefined comes first so a default value means no mode
    /// was chosen; the numeric values follow declaration order.
    /// </summary>
    public enum Mode
    {
        /// <summary>
        /// Placeholder value for an unset mode type.
        /// </summary>
        Undefined,
        
        /// <summary>
        /// Vertex attribute codec.
        /// </summary>
        Attributes,
        
        /// <summary>
        /// Triangle index buffer codec.
        /// </summary>
        Triangles,
        
        /// <summary>
        /// Index sequence codec.
        /// </summary>
        Indices
    }
}
