using System;
using System.Linq;
using System.Xml.Linq;

namespace Composite.WindowsAzure.WebRole.Websites
{
    /// <summary>
    /// Represents the FTP settings for the website.
    /// </summary>
    public class WebsiteFtpSettings : IEquatable<WebsiteFtpSettings>
 
    {
        private static readonly XName XName_Ftp = "Ftp";
        private static readonly XName XName_Password = "password";

        /// <summary>
        /// FTP Password for this website.
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Compares this object with another
        /// </summary>
        /// <param name="other">The other object to compare it to.</param>
        public bool Equals(WebsiteFtpSettings other)
        {
            // Two settings with null passwords are equal; a null other is never equal.
            return other != null
                && other.Password == this.Password;
        }

        /// <summary>
        /// Gets the settings from an xml element
        /// </summary>
        /// <param name="configurationRoot">The configuration root element.</param>
        /// <returns>
        /// New settings based on the element or null if the configuration root doesn't have FTP element
        /// </returns>
        internal static WebsiteFtpSettings FromXml(XElement configurationRoot)
        {
            var ftpElement = configurationRoot.Element(XName_Ftp);
            // A missing Ftp element yields null rather than empty settings, so callers can tell
            // "not configured" apart.
            if (ftpElement == null) return null;

            var passwordElement = ftpElement.Attribute(XName_Password);
            var settings = new WebsiteFtpSettings();
            // An Ftp element without a password attribute still gives settings, with a null
            // Password.
            if(passwordElement != null)
            {
                settings.Password = passwordElement.Value;
            }

            return settings;
        }
        
        /// <summary>
        /// Gives an xml element that represents the current settings object
        /// </summary>
        /// <returns>The xml element specific to the settings</returns>
        internal XElement ToXml()
        {

            // A null or empty password writes no Ftp element, so it reads back as null Ftp, not as
            // an empty password.
            if (string.IsNullOrEmpty(this.Password))
            {
                return null;
            }

            var result = new XElement(XName_Ftp,
                new XAttribute(XName_Password, this.Password)
            );

            return result;
        }

    }
}
