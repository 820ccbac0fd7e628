/*
 * Describes the Device Assistant page to the workspace: its display name, description, fixed type
 * id, icons, category, and whether the current user may open it.
 */
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Pages;
using SDKHelper;
using System;
using System.Windows.Media;

namespace DeviceAssistant
{
    public class DeviceAssistantDescriptor : PageDescriptor
    {
        /// <inheritdoc />
        public override string Name => "Device assistant";

        /// <inheritdoc />
        public override string Description => "Easy access to Telvonex devices' web interface";

        /// <inheritdoc />
        public override Guid Type { get; } = new Guid("0B72113B-F2CA-4BCA-8CC9-8F557494BB5B");

        /// <inheritdoc />
        public override TaskIconColor IconColor => TaskIconColor.Blue;

        /// <inheritdoc />
        public override bool AllowOfflineExecution => false;

        /// <inheritdoc />
        public override ImageSource Icon => Properties.Resources.telvonex_device_assistant_for_genetec_24px.ConvertBitmapToImageSource();

        /// <summary>
        /// Like Icon, this converts the embedded bitmap again on every read of the property.
        /// </summary>
        public override ImageSource Thumbnail => Properties.Resources.telvonex_device_assistant_for_genetec_64px.ConvertBitmapToImageSource();

        /// <inheritdoc />
        public override Guid CategoryId { get; } = Globals.TelvonexTaskCategoryGuid;

        /// <summary>
        /// Only a connected session whose logged-on user is an administrator gets the page. A
        /// disconnected session, an empty user guid, or a null user entity all return false.
        /// </summary>
        public override bool HasPrivilege()
        {
            if (!m_sdk.LoginManager.IsConnected)
                return false;

            var guid = m_sdk.LoginManager.LoggedUserGuid;

            if (guid == Guid.Empty)
                return false;

            var user = m_sdk.GetEntity<User>(guid);

            return user?.IsAdministrator == true;
        }
    }
}
