/*
 * An entity as a configuration page lists it for selection: its Guid, name and icon.
 */
using System.Windows.Media;

namespace SDKHelper.SdkConfiguration
{
    public class EntityModel
    {
        public Guid EntityGuid { get; set; }
        public string EntityName { get; set; }
        public ImageSource EntityIcon { get; set; }
    }
}
