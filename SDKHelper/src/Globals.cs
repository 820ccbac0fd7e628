/*
 * Holds fixed identifiers for the Accelerator plugin: its role display name, plus two GUIDs that
 * are parsed again from their strings on every property read.
 */
namespace SDKHelper;

public static class Globals
{
    /// <summary>
    /// Telvonex Accelerator server plugin role name.
    /// </summary>
    public const string TelvonexAcceleratorName = "TELVONEX Accelerator";

    /// <summary>
    /// Gets Accelerator server plugin role GUID.
    /// </summary>
    public static Guid TelvonexAcceleratorPluginGuid =>
        Guid.Parse("0869BA42-2B1A-4E9E-9BB1-FABB93C636A9");

    /// <summary>
    /// Gets Accelerator plugin task category GUID.
    /// </summary>
    public static Guid TelvonexTaskCategoryGuid =>
        Guid.Parse("796E4B59-B449-4838-A02D-C34D61B95B39");
}
