/*
 * Holds the visitor e-mail settings: subject, template text, CC address, and the BCC and
 * send-on-close flags.
 */
namespace VisitorEntry.Options;

public struct OptionsValues {
    public string? EmailSubject;
    public string? EmailText;
    public string? CCMail;
    public bool BCCMail;
    public bool SendMailAfterClose;
}
