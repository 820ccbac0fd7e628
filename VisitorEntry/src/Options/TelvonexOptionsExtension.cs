/*
 * Registers five mail settings with defaults and persists them in isolated storage as a binary
 * file. It mirrors them into a static OptionsValues that the static getters serve to the rest of
 * the plug-in. Load reads the fields in a fixed order and Save writes them in the same order, so
 * the two must change together. The static getters reflect only what was last loaded or saved, not
 * unsaved edits on the options page.
 */
namespace VisitorEntry.Options;

using Genetec.Sdk.Workspace.Options;
using Genetec.Sdk.Workspace.Tasks;
using Properties;
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Tasks.Handler;

/// <summary>
/// Options for the Telvonex Visitor Entry extension task.
/// </summary>
public sealed class TelvonexOptionsExtension : OptionsExtension
{
    /// <summary>
    /// These keys equal the dependency property names registered in TelvonexOptionsPage.
    /// </summary>
    private const string MailSubjectProperty = "TextBoxMailSubjectBind";
    private const string MailCCProperty = "TextBoxMailCCBind";
    private const string MailFormProperty = "TextBoxMailFormBind";
    private const string ExtensionName = "TelvonexVisitorEntry";
    private const string Filename = "TelvonexVisitorEntryOptions.xml";
    private const string SendMailAfterCloseProperty = "CheckSendMailBind";
    private const string BCCMailProperty = "BCCMailBind";

    private static readonly string Template = Resources.DefaultTemplate;
    /// <summary>
    /// Static, so every instance and every static getter share one snapshot.
    /// </summary>
    private static OptionsValues options;

    public TelvonexOptionsExtension()
    {
        // Defaults: subject and template from resources, an empty copy address, and BCC and
        // send-after-close both on.
        RegisterProperty(MailSubjectProperty, typeof(string), Resources.DefaultMailSubject);
        RegisterProperty(MailFormProperty, typeof(string), Template);
        RegisterProperty(MailCCProperty, typeof(string), string.Empty);
        RegisterProperty(BCCMailProperty, typeof(bool), true);
        RegisterProperty(SendMailAfterCloseProperty, typeof(bool), true);
    }

    public string MailSubject
    {
        get { return (string)this[MailSubjectProperty]; }
        set { this[MailSubjectProperty] = value; }
    }

    public string MailForm
    {
        get { return (string)this[MailFormProperty]; }
        set { this[MailFormProperty] = value; }
    }

    public string CCMail
    {
        get { return (string)this[MailCCProperty]; }
        set { this[MailCCProperty] = value; }
    }

    public bool BCCMail
    {
        get { return (bool)this[BCCMailProperty]; }
        set { this[BCCMailProperty] = value; }
    }

    public bool SendMailAfterClose
    {
        get { return (bool)this[SendMailAfterCloseProperty]; }
        set { this[SendMailAfterCloseProperty] = value; }
    }

    public override System.Windows.Media.ImageSource Icon
    {
        get { return BitmapConvertor.GetConvertedBitmap(Resources.QRIcon128x128); }
    }
    public override string Name
    {
        get { return ExtensionName; }
    }

    public override string Title
    {
        get { return Resources.OptionsTitle; }
    }

    /// <summary>
    /// Returns the shared snapshot, which holds defaults only after Load or Save has run.
    /// </summary>
    public static OptionsValues GetOptionsValues()
    {
        return options;
    }

    /// <summary>
    /// Gets a reference to the isolated storage file where settings are stored.
    /// </summary>
    /// <returns>A <c>IsolatedStorageFile</c> object.</returns>
    public static IsolatedStorageFile GetStore()
    {
        // The User and Assembly scope gives each Windows user a separate store for this assembly.
        return IsolatedStorageFile.GetStore(IsolatedStorageScope.User | IsolatedStorageScope.Assembly, null, null);
    }

    public static string GetMailTemplate()
    {
        return GetOptionsValues().EmailText;
    }

    public static string GetCCMail()
    {
        return GetOptionsValues().CCMail;
    }

    public static bool GetBCCSetting()
    {
        return GetOptionsValues().BCCMail;
    }

    public static bool GetSendMailAfterClose()
    {
        return GetOptionsValues().SendMailAfterClose;
    }

    public static string GetMailSubject()
    {
        return GetOptionsValues().EmailSubject;
    }

    protected override void Initialize()
    {
        base.Initialize();
        AddOptionPage(new TelvonexOptionsPage(this));
    }

    protected override void Load()
    {
        try
        {
            var store = GetStore();
            if (store != null && store.FileExists(Filename))
            {
                // The reads must follow Save's write order (subject, template, copy address, BCC,
                // send-after-close). A short or foreign file throws, the catch below tracks it,
                // and fields read before the failure stay assigned.
                using (var reader = new BinaryReader(store.OpenFile(Filename, FileMode.Open)))
                {
                    // The chained assignment updates both the registered property and the static
                    // snapshot.
                    options.EmailSubject = MailSubject = reader.ReadString();
                    options.EmailText = MailForm = reader.ReadString();
                    options.CCMail = CCMail = reader.ReadString();
                    options.BCCMail = BCCMail = reader.ReadBoolean();
                    options.SendMailAfterClose = SendMailAfterClose = reader.ReadBoolean();
                }
            }
            else
            {
                // With no saved file, the constructor defaults become the snapshot.
                CopyPropertiesToOptions();
            }
        }
        catch (Exception ex)
        {
            Tracker.Instance.TrackException(ex, "Options Load Failed");
        }
    }

    protected override void Save()
    {
        try
        {
            IsolatedStorageFile store = GetStore();
            if (store != null)
            {
                // The snapshot is updated before writing, so the getters see the new values even
                // if the write fails.
                CopyPropertiesToOptions();
                // FileMode.Create replaces any earlier file, and the length-prefixed strings from
                // BinaryWriter match ReadString in Load.
                using (BinaryWriter writer = new BinaryWriter(store.OpenFile(Filename, FileMode.Create)))
                {
                    writer.Write(MailSubject);
                    writer.Write(MailForm);
                    writer.Write(CCMail);
                    writer.Write(BCCMail);
                    writer.Write(SendMailAfterClose);
                }
            }
        }
        catch (Exception ex)
        {
            Tracker.Instance.TrackException(ex, "Options Save Failed");
        }
    }

    private void CopyPropertiesToOptions()
    {
        options.EmailSubject = MailSubject;
        options.EmailText = MailForm;
        options.CCMail = CCMail;
        options.BCCMail = BCCMail;
        options.SendMailAfterClose = SendMailAfterClose;
    }
}
