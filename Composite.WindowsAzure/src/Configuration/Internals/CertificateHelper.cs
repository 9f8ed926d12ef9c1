/*
 * Decodes a base64 CMS enveloped message, decrypts it with certificates from the LocalMachine
 * personal store, and returns the content as UTF-8 text.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Composite.WindowsAzure.Configuration.Internals
{
	internal class CertificateHelper
	{
		/// <summary>
		/// Decrypts the specified string using a certificate from LocalMachine store.
		/// </summary>
		public static string Decrypt(string base64EncryptedString)
		{
			// Input that is not valid base64 throws a FormatException here.
			var cipherBytes = Convert.FromBase64String(base64EncryptedString);

			var envelopedCms = new EnvelopedCms();
			envelopedCms.Decode(cipherBytes);

			var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
			store.Open(OpenFlags.ReadOnly);

			// Throws a CryptographicException when no store certificate matches a recipient with a
			// usable private key.
			envelopedCms.Decrypt(store.Certificates);

			return Encoding.UTF8.GetString(envelopedCms.ContentInfo.Content);
		}
	}
}
