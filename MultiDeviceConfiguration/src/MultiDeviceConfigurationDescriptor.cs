/*
 * Describes the task page to the workspace: a fixed type GUID, a localized name, icons converted
 * from embedded bitmaps, and the Telvonex task category. The page cannot run offline, and HasPrivilege
 * grants it only to a connected, logged-on user whose User entity is an administrator.
 */
using System;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Pages;
using SDKHelper;

namespace MultiDeviceConfiguration
{
    public class MultiDeviceConfigurationDescriptor : PageDescriptor
    {
        /// <summary>
        /// Fixed identifier for this page type; the Page attribute on MultiDeviceConfigurationPage
        /// points at this descriptor.
        /// </summary>
        public override Guid Type { get; } = new Guid("5572113B-F2CA-4BCA-8CC9-8F557494BB5B");

        public override string Name => Properties.Resources.TaskName;
        public override string Description => "Configure multiple Telvonex devices.";
        public override TaskIconColor IconColor => default(TaskIconColor);

        public override bool AllowOfflineExecution => false;

        public override Guid CategoryId { get; } = Globals.TelvonexTaskCategoryGuid;

        public override System.Windows.Media.ImageSource Icon => ImageConverter.ConvertBitmapToImageSource(Properties.Resources.telvonex_multi_device_configuration_for_genetec_24);

        public override System.Windows.Media.ImageSource Thumbnail
        {
            get
            {
                return ImageConverter.ConvertBitmapToImageSource(Properties.Resources.telvonex_multi_device_configuration_for_genetec_64);
            }
        }

        /// <summary>
        /// Denies access when disconnected or when no user GUID is known. Otherwise it loads the
        /// logged-on User entity, and a missing entity also denies access.
        /// </summary>
        public override bool HasPrivilege()
        {
            if (!m_sdk.LoginManager.IsConnected || m_sdk.LoginManager.LoggedUserGuid == Guid.Empty)
                return false;
            User entity = m_sdk.GetEntity<User>(m_sdk.LoginManager.LoggedUserGuid);
            return entity != null && entity.IsAdministrator;
        }
    }
}
