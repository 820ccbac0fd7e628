/*
 * Identifiers shared by the forensic search client and its server plug-in.
 */
using System;

namespace ForensicSearchCommon
{
    public static class FSGlobals
    {
        /// <summary>The SubType of the forensic search server plug-in's role.</summary>
        public static readonly Guid ForensicSearchPluginGuid = new Guid("b298c1e2-48c7-48c5-8baa-7e6fa4501b4b");
    }
}
