// Stand-in for the host SDK (cardholder access, credential formats and e-mail): plain data that the
// stand-in engine keeps in memory. It is not the host's SDK.
namespace Genetec.Sdk.Entities.AccessControl
{
    public enum CardholderState { Active, Inactive, Expired }

    public enum ExpirationType { Never, OnDate, OnFirstUse, WhenNotUsed }

    public class CardholderAccessStatus
    {
        public CardholderState State { get; set; } = CardholderState.Inactive;
        public ExpirationType ExpirationType { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public int ExpirationDuration { get; set; }
    }
}

namespace Genetec.Sdk.Entities.Utilities
{
    public class EmailAttachment
    {
        public EmailAttachment(string fileName, byte[] data)
        {
            FileName = fileName;
            Data = data;
        }

        public string FileName { get; }
        public byte[] Data { get; }
    }

    public class Email
    {
        public string Subject { get; set; }
        public string Message { get; set; }
        public List<EmailAttachment> Attachments { get; set; } = new List<EmailAttachment>();
        public List<Guid> Recipients { get; set; } = new List<Guid>();
    }
}

namespace Genetec.Sdk.Credentials
{
    public abstract class CredentialFormat
    {
    }

    /// <summary>A 32-bit card serial number, shown as its hexadecimal value after the format's name.</summary>
    public class WiegandCsn32CredentialFormat : CredentialFormat
    {
        public WiegandCsn32CredentialFormat(long cardSerialNumber) => CardSerialNumber = cardSerialNumber;
        public long CardSerialNumber { get; }
        public override string ToString() => "CSN32 " + CardSerialNumber.ToString("X8");
    }

    /// <summary>Custom formats are defined on the host's directory; the stand-in's defines none, so none can be built.</summary>
    public class CustomCredentialFormat : CredentialFormat
    {
        public CustomCredentialFormat(Guid formatId, Dictionary<string, string> fields)
            => throw new SdkException("Custom credential format " + formatId + " is not defined.");
    }
}
