/*
 * Emails a visitor their QR code as a PNG attachment through the SDK action manager, optionally
 * copying a configured address. SDK recipients are entity Guids, so the copy address is carried by
 * a temporary cardholder that is created for the send, given the configured email, and deleted in
 * a finally block. With the BCC setting on, two emails go out: one to the temporary cardholder
 * with the BCC subject and a prefixed body, and one to the visitor alone. Otherwise a single email
 * lists both recipients. Subject, BCC flag and copy address come from the static values in
 * TelvonexOptionsExtension.
 */
namespace VisitorEntry.Services.Cardholder;

using Genetec.Sdk;
using Genetec.Sdk.Entities;
using Genetec.Sdk.Entities.AccessControl;
using Genetec.Sdk.Entities.Utilities;
using Properties;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;

internal class CardholderService : ICardholderService
{
    /// <summary>
    /// The constructor casts to the concrete Engine, so any other IEngine implementation throws
    /// InvalidCastException.
    /// </summary>
    private readonly Engine sdkEngine;

    public CardholderService(IEngine engine)
    {
        sdkEngine = (Engine)engine;
    }

    public void SendEmails(VisitorCardholderData visitorCardholderData, BitmapImage image, string message, bool sendCCMail = false)
    {
        var attachment = CreateEmailAttachment(image);

        if (sendCCMail)
        {
            // The temporary cardholder exists only to give the copy address a recipient Guid.
            var ccCardholder = sdkEngine.CreateEntity("ccmail", Genetec.Sdk.EntityType.Cardholder) as Cardholder;
            try
            {
                if (Options.TelvonexOptionsExtension.GetBCCSetting())
                {
                    SendBCCMail(visitorCardholderData, attachment, message, ccCardholder);
                    sdkEngine.ActionManager.SendEmail(GetCustomEmail(visitorCardholderData, attachment, message));
                }
                else
                {
                    sdkEngine.ActionManager.SendEmail(GetCustomEmail(visitorCardholderData, attachment, message, ccCardholder));
                }
            }
            finally
            {
                // Deletion sits in finally so the temporary cardholder is removed even when
                // sending throws.
                if (ccCardholder != null)
                {
                    sdkEngine.DeleteEntity(ccCardholder.Guid);
                }
            }
        }
        else
        {
            sdkEngine.ActionManager.SendEmail(GetCustomEmail(visitorCardholderData, attachment, message));
        }
    }

    public void ActivateUser(VisitorCardholderData visitorCardholderData)
    {
        if (sdkEngine.GetEntity(visitorCardholderData.Guid) is Cardholder cardholder)
        {
            cardholder.AccessStatus.State = CardholderState.Active;
        }
    }

    private void SendBCCMail(VisitorCardholderData visitorCardholderData, EmailAttachment attachment, string message, Cardholder cardholder)
    {
        if (cardholder != null)
        {
            var recipients = new List<Guid>() { cardholder.Guid };
            // The configured address is set on the cardholder before its Guid is used as a
            // recipient.
            cardholder.EmailAddress = Options.TelvonexOptionsExtension.GetCCMail();

            var attachments = new List<EmailAttachment>() { attachment };
            sdkEngine.ActionManager.SendEmail(CreateEmail(Resources.BCCMailSubject, GetBCCMessageText(visitorCardholderData, message), attachments, recipients));
        }
    }

    private string GetBCCMessageText(VisitorCardholderData visitorCardholderData, string message)
    {
        // The BCC body is BCCMailBodyPrefix with the visitor's email as {0}, then a blank line,
        // then the visitor's message.
        return System.String.Format(CultureInfo.CurrentCulture, Resources.BCCMailBodyPrefix, visitorCardholderData.Email) + Environment.NewLine + Environment.NewLine + message;
    }

    /// <summary>
    /// Encodes the image as PNG into a byte array named "QRCode.png", and the same attachment
    /// object is reused for both emails in the BCC case.
    /// </summary>
    private EmailAttachment CreateEmailAttachment(BitmapImage image)
    {
        byte[] data;

        BitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));

        using (MemoryStream ms = new MemoryStream())
        {
            encoder.Save(ms);
            data = ms.ToArray();
        }

        return new EmailAttachment("QRCode.png", data);
    }

    /// <summary>
    /// Recipients are the visitor's Guid plus, when a cardholder is passed, that cardholder's Guid.
    /// </summary>
    private Email GetCustomEmail(VisitorCardholderData visitorCardholderData, EmailAttachment attachment, string message, Cardholder cardholder = null)
    {
        var attachments = new List<EmailAttachment>();
        attachments.Add(attachment);

        var recipients = new List<Guid>();
        recipients.Add(visitorCardholderData.Guid);

        AddCCMailToRecipients(cardholder, recipients);

        return CreateEmail(Options.TelvonexOptionsExtension.GetMailSubject(), message, attachments, recipients);
    }

    private Email CreateEmail(string subject, string message, List<EmailAttachment> attachments, List<Guid> recipients)
    {
        return new Email()
        {
            Subject = subject,
            Message = message,
            Attachments = attachments,
            Recipients = recipients
        };
    }

    /// <summary>
    /// Adds the recipient of the CC email to the recipient list
    /// </summary>
    /// <param name="recipients">The list of recipients</param>
    private void AddCCMailToRecipients(Cardholder cardholder, List<Guid> recipients)
    {
        if (cardholder != null)
        {
            cardholder.EmailAddress = Options.TelvonexOptionsExtension.GetCCMail();
            recipients.Add(cardholder.Guid);
        }
    }
}

/// <summary>
/// Plain data carrier whose EntityType is not set by the constructor and keeps its default until
/// assigned.
/// </summary>
public class VisitorCardholderData
{
    public VisitorCardholderData(Guid credGuid, string firstName, string lastName, string emailAddress, CardholderAccessStatus accessStatus = null)
    {
        // The credGuid argument becomes Guid, which GetCustomEmail uses as the email recipient.
        Guid = credGuid;
        FirstName = firstName;
        LastName = lastName;
        Email = emailAddress;
        AccessStatus = accessStatus;
    }

    public Guid Guid { get; set; }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public string Email { get; set; }

    public CardholderAccessStatus AccessStatus { get; set; }

    public Genetec.Sdk.EntityType EntityType { get; set; }
}
