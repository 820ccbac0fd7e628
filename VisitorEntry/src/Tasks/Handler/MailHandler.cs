/*
 * Builds the email body for a visitor. It takes the template from the options, or the default
 * resource when that is empty, then fills the name and expiration placeholders from the visitor
 * data. The result prefills the QR window's editable template box.
 */
using System;
using Genetec.Sdk.Entities.AccessControl;
using System.Globalization;
using System.Text.RegularExpressions;
using VisitorEntry.Services.Cardholder;
using VisitorEntry.Options;
using VisitorEntry.Properties;

namespace VisitorEntry.Tasks.Handler
{
    internal class MailHandler
    {
        public static string GetMailMessage(VisitorCardholderData visitorCardholderData)
        {
            var message = TelvonexOptionsExtension.GetMailTemplate();

            if (string.IsNullOrEmpty(message))
            {
                message = Resources.DefaultTemplate;
            }

            // Case sensitive, so both [lastName] and [lastname] are replaced
            message = Regex.Replace(message, @"\[firstName\]", visitorCardholderData.FirstName);
            message = Regex.Replace(message, @"\[lastName\]", visitorCardholderData.LastName);
            message = Regex.Replace(message, @"\[firstname\]", visitorCardholderData.FirstName);
            message = Regex.Replace(message, @"\[lastname\]", visitorCardholderData.LastName);

            return ReplaceExpirationDate(message, visitorCardholderData);
        }

        private static string ReplaceExpirationDate(string message, VisitorCardholderData visitorCardholderData)
        {
            // With no access status, the [expirationDate] placeholder is replaced by empty text.
            var expirationData = visitorCardholderData.AccessStatus != null
                ? GetExpirationData(visitorCardholderData.AccessStatus)
                : string.Empty;

            return Regex.Replace(message, @"\[expirationDate\]", expirationData);
        }

        private static string GetExpirationData(CardholderAccessStatus accessStatus)
        {
            // Never uses a fixed resource, OnDate gives the date in the current culture, and the
            // two duration types insert ExpirationDuration into their resource format; any other
            // type, or OnDate without a date, gives empty text.
            switch (accessStatus.ExpirationType)
            {
                case ExpirationType.Never:
                    return Resources.ExpirationNever;

                case ExpirationType.OnDate:
                    return accessStatus.ExpirationDate?.ToString(CultureInfo.CurrentCulture) ??
                           string.Empty;

                case ExpirationType.OnFirstUse:
                    return string.Format(CultureInfo.CurrentCulture, Resources.ExpirationOnFirstUse,
                        accessStatus.ExpirationDuration);

                case ExpirationType.WhenNotUsed:
                    return string.Format(CultureInfo.CurrentCulture, Resources.ExpirationWhenNotUsed,
                        accessStatus.ExpirationDuration);
            }

            return string.Empty;
        }
    }
}
