namespace SDKHelper.UI.EntityTree.Constants
{
    /// <summary>
    /// Virtual node type values.
    /// </summary>
    public enum VirtualNodeType
    {
        /// <summary>
        /// Not a virtual node.
        /// </summary>
        None,

        /// <summary>
        /// Virtual node for speakers.
        /// </summary>
        Speaker,

        /// <summary>
        /// Other virtual nodes.
        /// </summary>
        Other
    }
}
