/*
 * Options page that holds editable copies of the five mail settings as dependency properties, with
 * a view built around this page. Load copies values from the extension into the properties and
 * tells the view whether the logged user is an administrator. Save copies the values back to the
 * extension, whose own Save writes them to storage. Any change to a property marks the page
 * modified, and Validate accepts every value.
 */
namespace VisitorEntry.Options;

using Genetec.Sdk.Workspace.Options;
using System.Windows;
using System.Windows.Controls;
using Genetec.Sdk.Workspace.Tasks;

public class TelvonexOptionsPage : OptionPage
{
    /// <summary>
    /// Names match the extension's property keys, and each registration routes changes to
    /// OnPropertiesChanged; these defaults are replaced by Load.
    /// </summary>
    public static readonly DependencyProperty MailSubjectProperty = DependencyProperty.Register("TextBoxMailSubjectBind", typeof(string), typeof(TelvonexOptionsPage),
         new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnPropertiesChanged)));
    public static readonly DependencyProperty MailFormProperty = DependencyProperty.Register("TextBoxMailFormBind", typeof(string), typeof(TelvonexOptionsPage),
         new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnPropertiesChanged)));
    public static readonly DependencyProperty CCMailProperty = DependencyProperty.Register("TextBoxMailCCBind", typeof(string), typeof(TelvonexOptionsPage),
         new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnPropertiesChanged)));
    public static readonly DependencyProperty BCCMailProperty = DependencyProperty.Register("BCCMailBind", typeof(bool), typeof(TelvonexOptionsPage),
         new PropertyMetadata(false, new PropertyChangedCallback(OnPropertiesChanged)));
    public static readonly DependencyProperty SendMailAfterCloseProperty = DependencyProperty.Register("CheckSendMailBind", typeof(bool), typeof(TelvonexOptionsPage),
         new PropertyMetadata(true, new PropertyChangedCallback(OnPropertiesChanged)));


    private readonly TelvonexOptionsExtension extension;
    private readonly TelvonexOptionsPageView telvonexOptionsPageView;

    public TelvonexOptionsPage(TelvonexOptionsExtension extension)
    {
        this.extension = extension;
        telvonexOptionsPageView = new TelvonexOptionsPageView(this);
    }

    public string MailSubject
    {
        get => (string)GetValue(MailSubjectProperty);
        set => SetValue(MailSubjectProperty, value);
    }

    public string MailForm
    {
        get => (string)GetValue(MailFormProperty);
        set => SetValue(MailFormProperty, value);
    }

    public string CCMail
    {
        get => (string)GetValue(CCMailProperty);
        set => SetValue(CCMailProperty, value);
    }

    public bool BCCMail
    {
        get => (bool)GetValue(BCCMailProperty);
        set => SetValue(BCCMailProperty, value);
    }

    public bool SendMailAfterClose
    {
        get => (bool)GetValue(SendMailAfterCloseProperty);
        set => SetValue(SendMailAfterCloseProperty, value);
    }

    public override UIElement View
    {
        get { return telvonexOptionsPageView; }
    }

    public override void Load()
    {
        // Administrator-specific view settings are applied only when a user is logged in.
        if (extension.Workspace.Sdk.LoggedUser != null)
        {
            telvonexOptionsPageView.SetAdministratorSettings(extension.Workspace.Sdk.LoggedUser.IsAdministrator);
        }
        // Assigning a value that differs from the current one fires OnPropertiesChanged, which
        // calls OnModified.
        MailSubject = extension.MailSubject;
        MailForm = extension.MailForm;
        CCMail = extension.CCMail;
        BCCMail = extension.BCCMail;
        SendMailAfterClose = extension.SendMailAfterClose;
    }

    public override void Save()
    {
        // Only the extension's in-memory properties change here, and the file is rewritten when
        // TelvonexOptionsExtension.Save runs.
        extension.MailSubject = MailSubject;
        extension.MailForm = MailForm;
        extension.CCMail = CCMail;
        extension.BCCMail = BCCMail;
        extension.SendMailAfterClose = SendMailAfterClose;
    }

    public override bool Validate()
    {
        return true;
    }

    /// <summary>
    /// The safe cast makes the callback do nothing for any object that is not an TelvonexOptionsPage.
    /// </summary>
    private static void OnPropertiesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as TelvonexOptionsPage)?.OnModified();
    }
}
