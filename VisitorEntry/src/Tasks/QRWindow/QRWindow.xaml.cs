/*
 * Code-behind for the borderless QR credential window. Construction hands the window to a manager
 * that sets its layout and email defaults, then shows the QR image the manager produces. OK stores
 * a new credential and can email the code, Close only shows a notice, and copy puts the image on
 * the clipboard. Each handler reports exceptions to the tracker instead of letting them escape.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Input;
using Genetec.Sdk.Entities;
using Genetec.Sdk;
using VisitorEntry.Options;

namespace VisitorEntry.Tasks.QRWindow
{
    public partial class QRWindow
    {
        private readonly QRWindowManager qrWindowManager;

        public QRWindow(Entity entityData, IEngine engine)
        {
            InitializeComponent();
            qrWindowManager = new QRWindowManager(this, entityData, engine);
            QRImage.Source = qrWindowManager.GetQrImage();
        }

        /// <summary>
        /// This is internal because the manager attaches it to the dock panel's MouseDown; DragMove
        /// throws if the left button is not pressed, hence the catch.
        /// </summary>
        internal void MainDockPanel_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                {
                    DragMove();
                }
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "QR Window Drag Move Failed");
            }
        }

        private void ButtonCancel_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                qrWindowManager.ShowCancelInformation();
                Close();
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "QR Window Cancel Failed");
            }
        }

        private void ButtonSave_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                SendEmailAndAddCredential();
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "QR Window Save Failed");
            }
        }

        private void SendEmailAndAddCredential()
        {
            // This runs before the email so the closing notice can report whether a credential was
            // stored; if any step throws, Close is skipped and the window stays open.
            var credentialsAdded = qrWindowManager.AddCredentialIfNew();

            if (CheckBoxSendEmail.IsChecked.GetValueOrDefault())
            {
                // The template text is sent as edited in the window.
                qrWindowManager.SetupAndSendEmail(TelvonexOptionsExtension.GetCCMail(), PreviewTemplate.Text);
            }

            qrWindowManager.ShowClosingInformation(credentialsAdded);
            ButtonOK.IsEnabled = false;
            Close();
        }

        private void ButtonCopyClipboard_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                qrWindowManager.SetClipboardImage();
            }
            catch (Exception ex)
            {
                Tracker.Instance.TrackException(ex, "QR Window Copy To Clipboard Failed");
            }
        }
    }
}
