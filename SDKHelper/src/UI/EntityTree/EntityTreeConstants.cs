/*
 * Holds two fixed GUIDs that plugins share to identify the speaker and I/O device virtual nodes.
 * Each property builds a new Guid from the same string on every access, so repeated reads compare
 * equal.
 */
using System;

namespace SDKHelper.UI.EntityTree
{
  public static class EntityTreeConstants
  {
    /// <summary>
    /// Well-known GUID for the "TELVONEX Speakers" virtual node under Areas.
    /// All Accelerator plugins must use this constant to identify the speaker banner node.
    /// </summary>
    public static Guid TelvonexSpeakersVirtualNodeGuid => new Guid("21CC60E6-AA9A-4853-8D4A-23844FA96D9A");

    /// <summary>
    /// Well-known GUID for the "TELVONEX I/O Devices" virtual node under Areas.
    /// All Accelerator plugins must use this constant to identify the I/O banner node.
    /// </summary>
    public static Guid TelvonexIODevicesVirtualNodeGuid => new Guid("D4E5F6A7-B8C9-4D0E-9F1A-2B3C4D5E6F7A");
  }
}
