using System;
namespace Composite.WindowsAzure.WebRole.Websites
{
    /// <summary>
    /// Defines a binding on the site level in IIS
    /// </summary>
    public class WebsiteBinding : IEquatable<WebsiteBinding>
    {
        /// <summary>
        /// Defines the port number which should be used for this binding
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// Defines the Fully Qualified Domain Name which should be used for this binding
        /// </summary>
        public string Hostname { get; set; }
        /// <summary>
        /// Defines the thumbprint of the SSL certificate to use for this binding
        /// </summary>
        public string SslThumbprint { get; set; }
        /// <summary>
        /// Defines whether we should use Server Name Indication for multi-domain SSL binding
        /// </summary>
        public bool UseServerNameIndication { get; set; }

        /// <summary>
        /// Compares two website bindings for equality
        /// </summary>
        /// <param name="a">left hand WebsiteBinding</param>
        /// <param name="b">right hand WebsiteBinding</param>
        /// <returns>If the bindings are identical or equal</returns>
        public static bool operator ==(WebsiteBinding a, WebsiteBinding b)
        {
            // If both are null, or both are same instance, return true.
            if (Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // String == compares ordinally and case-sensitively, so host names "Site.example" and
            // "site.example" count as different bindings. The earlier casts to object keep the
            // null checks off this operator, which would otherwise call itself without end.
            return a.Port == b.Port &&
                                a.Hostname == b.Hostname && a.SslThumbprint == b.SslThumbprint && a.UseServerNameIndication == b.UseServerNameIndication;
        }

        /// <summary>
        /// Compare two website bindings for inequality
        /// </summary>
        /// <param name="a">left hand WebsiteBinding</param>
        /// <param name="b">right hand WebsiteBinding</param>
        /// <returns>If the bindings are different</returns>
        public static bool operator !=(WebsiteBinding a, WebsiteBinding b)
        {
            // Built on == so the two operators can never disagree.
            return !(a == b);
        }

        /// <summary>
        /// Compares two objects for equality
        /// </summary>
        /// <param name="obj">The other instance to compare to this</param>
        /// <returns>true if instances are the same</returns>
        public override bool Equals(object obj)
        {
            // If parameter is null, return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to WebsiteBinding return false.
            WebsiteBinding p = obj as WebsiteBinding;
            // The as cast yields null for any other type, so such objects are never equal to a
            // binding.
            if ((object)p == null)
            {
                return false;
            }

            // Same four-field rule as the operator and the typed Equals; the three must change
            // together.
            return this.Port == p.Port && this.Hostname == p.Hostname && this.SslThumbprint == p.SslThumbprint && this.UseServerNameIndication == p.UseServerNameIndication;
        }

        /// <summary>
        /// Compares if two website bindings are identical
        /// </summary>
        /// <param name="p">The instance to compare against</param>
        /// <returns>If the bindings are identical or equal</returns>
        public bool Equals(WebsiteBinding p)
        {
            // If parameter is null, return false.
            if ((object)p == null)
            {
                return false;
            }

            return this.Port == p.Port &&
                   this.Hostname == p.Hostname && this.SslThumbprint == p.SslThumbprint && this.UseServerNameIndication == p.UseServerNameIndication;
        }

        /// <summary>
        /// Calculates a hashcode for the WebsiteBinding
        /// </summary>
        /// <returns>A hashcode for the given instance</returns>
        public override int GetHashCode()
        {
            // Null Hostname or SslThumbprint hashes like an empty string, so null and empty values
            // share a hash while still comparing unequal. Any field added to the equality checks
            // must also be mixed in here, or equal bindings could hash differently.
            return Port.GetHashCode() ^ (Hostname ?? "").GetHashCode() ^ (SslThumbprint ?? "").GetHashCode() ^ UseServerNameIndication.GetHashCode();
        }
    }
}
