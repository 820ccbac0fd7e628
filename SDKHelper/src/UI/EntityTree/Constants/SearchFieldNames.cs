namespace SDKHelper.UI.EntityTree.Constants
{
    /// <summary>
    /// Constants for supported search field names in the entity tree search functionality.
    /// </summary>
    public static class SearchFieldNames
    {
        /// <summary>
        /// Gets the search field name for entity name.
        /// </summary>
        public const string Name = nameof(Name);

        /// <summary>
        /// Gets the search field name for entity model.
        /// </summary>
        public const string Model = nameof(Model);

        /// <summary>
        /// Gets the search field name for MAC address.
        /// </summary>
        public const string MacAddress = nameof(MacAddress);

        /// <summary>
        /// Gets the search field name for IP address.
        /// </summary>
        public const string Address = nameof(Address);
    }
}
