/*
 * Drives the QR window for one cardholder or visitor entity. The constructor gathers the visitor
 * data and builds the credential handler, which picks an existing code or generates one. It then
 * sets up the window and narrows it when the visitor has no valid email. Later calls read this
 * shared state: AddCredentialIfNew stores a generated code, SetupAndSendEmail records that mail
 * went out, and the closing notice combines both results. Notices appear as fading pop-ups at the
 * mouse cursor.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.AccessControl;
using VisitorEntry.Services.Cardholder;
using VisitorEntry.Services.Credential;
using VisitorEntry.Tasks.Handler;
using VisitorEntry.Options;
using VisitorEntry.Properties;

namespace VisitorEntry.Tasks.QRWindow
{
    internal partial class QRWindowManager
    {
        private readonly CredentialHandler credentialHandler;
      
        private readonly ICardholderService cardholderService;
        private VisitorCardholderData visitorCardholderData;
        /// <summary>
        /// mailSent and visitorEmail are set only by SetupAndSendEmail and read by GetClosingText.
        /// </summary>
        private bool mailSent;
        private string visitorEmail;

        public QRWindowManager(QRWindow qrWindow, Entity entityData, IEngine engine)
        {
            // This must come first, because the handler, the window setup and ShowSlimWindow all
            // read visitorCardholderData.
            SetCardholderOrVisitorData(entityData);
            credentialHandler = new CredentialHandler(entityData, engine, visitorCardholderData);
            cardholderService = new CardholderService(engine);
            SetupWindowProperties(qrWindow, entityData);
            ShowSlimWindow(qrWindow);
        }

        public System.Windows.Media.Imaging.BitmapImage GetQrImage()
        {
            return credentialHandler.GetQRImage();
        }

        public void ShowClosingInformation(bool credentialsAdded)
        {
            ShowNotification(GetClosingText(credentialsAdded));
        }

        public void ShowCancelInformation()
        {
           ShowNotification(Resources.NotificationNoCredentialsAdded);
        }

        public bool EmailFormatAccepted(string email)
        {
            const string patternMail = @"^[\w-\.]+@([\w-]+\.)+[\w-]{2,4}$";
            var regex = new Regex(patternMail);

            if (!string.IsNullOrEmpty(email))
            {
                return regex.IsMatch(email);
            }

            return false;
        }

        public void SetClipboardImage()
        {
            Clipboard.SetImage(credentialHandler.GetQRImage());
            Tracker.Instance.TrackEvent("QR Image Copied To Clipboard");
        }

        public void SetupAndSendEmail(string ccMail, string message)
        {
            var qrImage = credentialHandler.GetQRImage();
            mailSent = true;
            visitorEmail = visitorCardholderData.Email;
            cardholderService.ActivateUser(visitorCardholderData);
            // The last argument is only the result of the CC address format check, not the address
            // itself.
            cardholderService.SendEmails(visitorCardholderData, qrImage, message, EmailFormatAccepted(ccMail));
        }

        public bool AddCredentialIfNew()
        {
            // When an existing QR credential was found, nothing is written and the notice will not
            // mention new credentials.
            if (!credentialHandler.NewCredentialCreated)
            {
                return false;
            }

            credentialHandler.AddCredential(visitorCardholderData.Guid);
            
            return true;
        }

        private static void ShowNotification(string text)
        {
            // GetClosingText returns empty when neither mail nor a new credential happened, so
            // closing then shows no pop-up.
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var notificationWindow = new NotificationWindow(System.Windows.Forms.Cursor.Position,
                TimeSpan.FromSeconds(4));

            notificationWindow.SetText(text);
            notificationWindow.Show();
        }

        private string GetClosingText(bool credentialsAdded)
        {
            // The combined case is checked first so it wins over the mail-only text.
            if (mailSent & credentialsAdded)
            {
                return string.Format(CultureInfo.CurrentCulture,
                    Resources.NotificationMailSentAndCredentialsAdded, visitorEmail);
            }

            if (mailSent)
            {
                return string.Format(CultureInfo.CurrentCulture,
                    Resources.NotificationMailSent, visitorEmail);
            }

            return credentialsAdded ? Resources.NotificationCredentialsAdded : string.Empty;
        }

        /// <summary>
        /// The cardholder's own type is kept in EntityType.
        /// </summary>
        private void SetCardholderOrVisitorData(Entity entityData)
        {
            var cardholder = (Cardholder)entityData;
            visitorCardholderData = new VisitorCardholderData(cardholder.Guid, cardholder.FirstName, cardholder.LastName,
                cardholder.EmailAddress, cardholder.AccessStatus) { EntityType = cardholder.EntityType };
        }

        private static string GetEmailAddressFromEntity(Entity entityData)
        {
            return (entityData as Cardholder)?.EmailAddress;
        }

        private void SetupWindowProperties(QRWindow qrWindow, Entity entityData)
        {
            qrWindow.Topmost = true;
            qrWindow.MainDockPanel.MouseDown += qrWindow.MainDockPanel_MouseDown;
            // Sending is pre-checked only when the options enable mail after close and the
            // entity's address passes the format check.
            qrWindow.CheckBoxSendEmail.IsChecked = TelvonexOptionsExtension.GetSendMailAfterClose() && EmailFormatAccepted(GetEmailAddressFromEntity(entityData));
            qrWindow.PreviewTemplate.Text = MailHandler.GetMailMessage(visitorCardholderData);
            qrWindow.PreviewTemplate.IsEnabled = true;
        }

        private void ShowSlimWindow(QRWindow qrWindow)
        {
            // Without a valid address the email panel and checkbox collapse and the window narrows
            // from 495 to 205, leaving just the QR column.
            if (EmailFormatAccepted(visitorCardholderData.Email))
            {
                SetWindow(qrWindow, Visibility.Visible, 495);
            }
            else
            {
                SetWindow(qrWindow, Visibility.Collapsed, 205);
            }
        }

        private void SetWindow(QRWindow qrWindow, Visibility visibility, int width)
        {
            qrWindow.EmailTemplate.Visibility = visibility;
            qrWindow.CheckBoxSendEmail.Visibility = visibility;
            qrWindow.MainWindow.Width = width;
        }
    }
}
