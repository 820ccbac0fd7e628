/*
 * Contract for e-mailing a visitor an image and a message, optionally with CC, and for activating
 * the visitor.
 */
using System.Windows.Media.Imaging;

namespace VisitorEntry.Services.Cardholder;

internal interface ICardholderService {
	void SendEmails(VisitorCardholderData visitorCardholderData, BitmapImage image, string message, bool sendCCMail = false);
	void ActivateUser(VisitorCardholderData visitorCardholderData);
}
