using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace SDKHelper.CgiClient.Network.Applications
{
    [Serializable]
    public class ApplicationInfo
    {
        /// <summary>
        /// Gets or sets the appl_id of the application in this form: number/vendor/pkgname for application packages
        /// Gets or sets the name of the application in this form: vendor_pkgname for package applications.
        /// </summary>
        [XmlAttribute("Name")]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the name of the application in this form: pkgname for package applications.
        /// </summary>
        [XmlAttribute("NiceName")]
        public string NiceName { get; set; }

        /// <summary>
        /// Gets or sets the author/owner of the application. For ACAP applications this is set in the Manifest file.
        /// </summary>
        [XmlAttribute("Vendor")]
        public string Vendor { get; set; }

        /// <summary>
        /// Gets or sets the current version of the application.
        /// </summary>
        [XmlAttribute("Version")]
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the application ID that can be used to export and download this application's settings.
        /// </summary>
        [XmlAttribute("ApplicationID")]
        public string ApplicationID { get; set; }

        /// <summary>
        /// Gets or sets the license status of the application.
        /// </summary>
        [XmlAttribute("License")]
        public LicenseStatus License { get; set; }

        /// <summary>
        /// Gets or sets the license expiration date in ISO 8601 format if trial/time-limited.
        /// </summary>
        [XmlAttribute("LicenseExpirationDate")]
        public string LicenseExpirationDate { get; set; }

        /// <summary>
        /// Gets or sets the status of the application (will not be available in response).
        /// </summary>
        [XmlAttribute("Status")]
        public Status Status { get; set; }

        /// <summary>
        /// Gets or sets the configuration page of the application (will not be available in response).
        /// </summary>
        [XmlAttribute("ConfigurationPage")]
        public string ConfigurationPage { get; set; }

        /// <summary>
        /// Gets or sets the optional application-specific validation result (will not be displayed in response).
        /// </summary>
        [XmlAttribute("ValidationResult")]
        public string ValidationResult { get; set; }
    }

    [Serializable]
    [XmlRoot("reply")]
    public class ApplicationListResponse
    {
        [XmlElement("application")]
        public List<ApplicationInfo> ApplicationsList { get; set; }
    }
}
