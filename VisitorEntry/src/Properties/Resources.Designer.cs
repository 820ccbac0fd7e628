namespace VisitorEntry.Properties {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("VisitorEntry.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        public static string AddMenuExpirationDate {
            get {
                return ResourceManager.GetString("AddMenuExpirationDate", resourceCulture);
            }
        }

        public static string AddMenuFirstName {
            get {
                return ResourceManager.GetString("AddMenuFirstName", resourceCulture);
            }
        }

        public static string AddMenuLastName {
            get {
                return ResourceManager.GetString("AddMenuLastName", resourceCulture);
            }
        }

        public static string BCCMailBodyPrefix {
            get {
                return ResourceManager.GetString("BCCMailBodyPrefix", resourceCulture);
            }
        }

        public static string BCCMailSubject {
            get {
                return ResourceManager.GetString("BCCMailSubject", resourceCulture);
            }
        }

        public static string ButtonCancel {
            get {
                return ResourceManager.GetString("ButtonCancel", resourceCulture);
            }
        }

        public static string ButtonOK {
            get {
                return ResourceManager.GetString("ButtonOK", resourceCulture);
            }
        }

        public static string DefaultMailSubject {
            get {
                return ResourceManager.GetString("DefaultMailSubject", resourceCulture);
            }
        }

        public static System.Drawing.Bitmap DefaultProfile {
            get {
                object obj = ResourceManager.GetObject("DefaultProfile", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        public static string DefaultTemplate {
            get {
                return ResourceManager.GetString("DefaultTemplate", resourceCulture);
            }
        }

        public static string ExpirationNever {
            get {
                return ResourceManager.GetString("ExpirationNever", resourceCulture);
            }
        }

        public static string ExpirationOnFirstUse {
            get {
                return ResourceManager.GetString("ExpirationOnFirstUse", resourceCulture);
            }
        }

        public static string ExpirationWhenNotUsed {
            get {
                return ResourceManager.GetString("ExpirationWhenNotUsed", resourceCulture);
            }
        }

        public static System.Drawing.Bitmap info_icon {
            get {
                object obj = ResourceManager.GetObject("info_icon", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        public static string NotificationCredentialsAdded {
            get {
                return ResourceManager.GetString("NotificationCredentialsAdded", resourceCulture);
            }
        }

        public static string NotificationMailSent {
            get {
                return ResourceManager.GetString("NotificationMailSent", resourceCulture);
            }
        }

        public static string NotificationMailSentAndCredentialsAdded {
            get {
                return ResourceManager.GetString("NotificationMailSentAndCredentialsAdded", resourceCulture);
            }
        }

        public static string NotificationNoCredentialsAdded {
            get {
                return ResourceManager.GetString("NotificationNoCredentialsAdded", resourceCulture);
            }
        }

        public static string NotificationSaveVisitorFirst {
            get {
                return ResourceManager.GetString("NotificationSaveVisitorFirst", resourceCulture);
            }
        }

        public static string OptionsAddButton {
            get {
                return ResourceManager.GetString("OptionsAddButton", resourceCulture);
            }
        }

        public static string OptionsBCCCheckBox {
            get {
                return ResourceManager.GetString("OptionsBCCCheckBox", resourceCulture);
            }
        }

        public static string OptionsCCLabel {
            get {
                return ResourceManager.GetString("OptionsCCLabel", resourceCulture);
            }
        }

        public static string OptionsEmailTemplateHeader {
            get {
                return ResourceManager.GetString("OptionsEmailTemplateHeader", resourceCulture);
            }
        }

        public static string OptionsSettingsHeader {
            get {
                return ResourceManager.GetString("OptionsSettingsHeader", resourceCulture);
            }
        }

        public static string OptionsSubjectLabel {
            get {
                return ResourceManager.GetString("OptionsSubjectLabel", resourceCulture);
            }
        }

        public static string OptionsTitle {
            get {
                return ResourceManager.GetString("OptionsTitle", resourceCulture);
            }
        }

        public static string QRCredentialsExtractorName {
            get {
                return ResourceManager.GetString("QRCredentialsExtractorName", resourceCulture);
            }
        }

        public static System.Drawing.Bitmap QRIcon128x128 {
            get {
                object obj = ResourceManager.GetObject("QRIcon128x128", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }

        public static string QRWindowCopyToClipboard {
            get {
                return ResourceManager.GetString("QRWindowCopyToClipboard", resourceCulture);
            }
        }

        public static string QRWindowEmailTextHeader {
            get {
                return ResourceManager.GetString("QRWindowEmailTextHeader", resourceCulture);
            }
        }

        public static string QRWindowQRHeader {
            get {
                return ResourceManager.GetString("QRWindowQRHeader", resourceCulture);
            }
        }

        public static string QRWindowTitle {
            get {
                return ResourceManager.GetString("QRWindowTitle", resourceCulture);
            }
        }

        public static string SendMailWhenClosed {
            get {
                return ResourceManager.GetString("SendMailWhenClosed", resourceCulture);
            }
        }

        public static string TooltipBCC {
            get {
                return ResourceManager.GetString("TooltipBCC", resourceCulture);
            }
        }

        public static string TooltipCCMail {
            get {
                return ResourceManager.GetString("TooltipCCMail", resourceCulture);
            }
        }

        public static string TooltipMailTemplate {
            get {
                return ResourceManager.GetString("TooltipMailTemplate", resourceCulture);
            }
        }

        public static string TooltipSendMailWhenClosed {
            get {
                return ResourceManager.GetString("TooltipSendMailWhenClosed", resourceCulture);
            }
        }
    }
}
