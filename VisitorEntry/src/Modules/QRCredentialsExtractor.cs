/*
 * Cardholder-fields extractor that looks up the cardholder entity through the engine when asked
 * for fields. If the entity is found, it opens a modal QR window for it. If not, it shows a
 * notification at the mouse cursor for three seconds asking that the visitor be saved first. It
 * always returns an empty field set, and any exception is sent to the tracker.
 */
using System;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Workspace.Components.CardholderFieldsExtractor;
using VisitorEntry.Properties;
using VisitorEntry.Tasks;
using VisitorEntry.Tasks.QRWindow;

namespace VisitorEntry.Modules;

public class QRCredentialsExtractor(IEngine engine) : CardholderFieldsExtractor {
	private readonly IEngine engine = engine;

	public override string Name => Resources.QRCredentialsExtractorName;
	public override Guid UniqueId => new("9D136CDC-83D4-4AB9-BDC2-0DC0F13A3EAC");

	public override CardholderFields GetFields(CardholderFieldsExtractorData data) {
		try {
			GetEntityAndSetup(data);
		} catch (Exception ex) {
			Tracker.Instance.TrackException(ex, "QR Credential Extraction Failed");
		}

		return new CardholderFields();
	}

    private void GetEntityAndSetup(CardholderFieldsExtractorData data) {
        // A null entity is treated as a visitor that has not been saved yet.
        Entity? entity = this.engine.GetEntity(data.Cardholder);
        if (entity != null) {
            SetupAndShowWindow(entity);
            return;
        }

        SetupAndShowNotificationWindow();
    }

    private static void SetupAndShowNotificationWindow() {
        var window = new NotificationWindow(System.Windows.Forms.Cursor.Position, new TimeSpan(0, 0, 3));

        window.SetText(Resources.NotificationSaveVisitorFirst);
        window.Show();
    }

    private void SetupAndShowWindow(Entity entity) {
        // Owned by the active monitor's window and centred on it; ShowDialog blocks until the
        // window closes.
        var window = new QRWindow(entity, this.engine) {
            Owner = this.Workspace.ActiveMonitor.Window,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };
        window.ShowDialog();
    }

}
