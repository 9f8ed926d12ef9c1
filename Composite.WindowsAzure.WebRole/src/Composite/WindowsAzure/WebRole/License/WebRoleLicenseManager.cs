/*
 * Periodically asks a license server whether the configured account is licensed and exposes the
 * answer through IsLicenseValid. WebsitesPeriodeCheckAsync does nothing until LicensePeriodicCheck
 * has passed since LastCheckTime. Once that period has passed, it sends a GET request signed with
 * HMAC-SHA256 over the method and five headers, using the Base64-decoded shared key. A 402 or 401
 * response sets the flag false, and a 200 clears the missed-check counter. Any other status keeps
 * the flag true and counts a miss.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Composite.WindowsAzure.WebRole.License
{
    using Composite.WindowsAzure.Configuration;
    using Composite.WindowsAzure.WebRole.Plugins;
    using Composite.WindowsAzure.WebRole.Websites;

    using Newtonsoft.Json;

    class WebRoleLicenseManager : IWebRolePlugin, IWebRoleLicenseManager
    {
        internal static Uri LicenseBaseUrl = new Uri("http://license.example");
        internal static TimeSpan LicensePeriodicCheck = TimeSpan.FromMinutes(10);
        
        HttpClient httpClient;

        readonly CompositeAzureSettings _settings;

        /// <summary>
        /// Counts responses other than 200, 401 and 402; only a 200 resets it.
        /// </summary>
        int MissedLicenseChecks = 0;
        /// <summary>
        /// Set at construction, so the first server call waits at least one full period.
        /// </summary>
        DateTime LastCheckTime = DateTime.UtcNow;

        public WebRoleLicenseManager(CompositeAzureSettings settings)
        {
            Trace.TraceInformation("This Webrole is running with a LisenceManager. Thank you for supporting Us");

            _settings = settings;

            this.httpClient = new HttpClient();

            this.IsLicenseValid = true;
        }

        public int Priority {
            get { return 10; }
        }

        public async Task WebsitesPeriodeCheckAsync(object sender, WebsiteSettingsChangedEventArgs args)
        {
            // Example: with LastCheckTime at minute 0 and a 10-minute period, a call at minute 5
            // does nothing, while one just after minute 10 sends a request.
            if (DateTime.UtcNow.Subtract(LicensePeriodicCheck) > LastCheckTime)
            {
                // The timestamp advances before the request, so a failing or thrown request still
                // waits a full period before the next attempt.
                LastCheckTime = DateTime.UtcNow;

                var requestMessage = new HttpRequestMessage(HttpMethod.Get, new Uri(LicenseBaseUrl, "/api/license"));

                requestMessage.Headers.Add("Accept", "json/text");
                // The date header is part of the signed string, so it must be added before
                // CreateSignatureString reads the headers.
                requestMessage.Headers.Add("x-ms-date", DateTime.Now.ToString("R", CultureInfo.InvariantCulture));

                requestMessage.Headers.Authorization =
                    new AuthenticationHeaderValue(
                        "SharedKey",
                        string.Format(
                            "{0}:{1}",
                            _settings.LicenseAccount,
                            HashHMACHex(_settings.LicenseKey, this.CreateSignatureString(requestMessage))));

                // An exception from SendAsync is not caught here and reaches the caller, leaving
                // IsLicenseValid unchanged.
                var response = await this.httpClient.SendAsync(requestMessage);

                // Reset first so that only 402 and 401 turn the flag off; unexpected statuses keep
                // it valid.
                this.IsLicenseValid = true;

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Trace.WriteLine("License Server Contacted and everything is good");
                    MissedLicenseChecks = 0;
                    return;
                }

                if (response.StatusCode == HttpStatusCode.PaymentRequired)
                {
                    Trace.TraceWarning("Playing is required");
                    this.IsLicenseValid = false;
                    return;
                }

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    Trace.TraceWarning("The acconut and signature did not validate. Ensure you have entered valid service account and shared key");
                    this.IsLicenseValid = false;
                    return;
                }

                Trace.TraceInformation(response.ReasonPhrase);

                Trace.TraceWarning("License Server could not be contacted : " + MissedLicenseChecks);
                MissedLicenseChecks++;
            }
        }

        /// <summary>
        /// Returns the first value of the named header, or an empty string if it is absent or
        /// empty; an absent header comes back as a default pair with a null Key.
        /// </summary>
        private string ReadHeader(HttpRequestMessage request, string headerName)
        {
            var header =
                request.Headers.SingleOrDefault(kvp => kvp.Key == headerName);

            if (header.Key == null)
            {
                return string.Empty;
            }

            var value = header.Value.FirstOrDefault();
            if (value == null)
            {
                return string.Empty;
            }

            return value;
        }

        /// <summary>
        /// Content headers are looked up in request.Headers, which for this GET yields empty
        /// strings, so the signed text is the method, four empty lines and the x-ms-date value.
        /// </summary>
        private string CreateSignatureString(HttpRequestMessage request)
        {
            return string.Format
            (
                "{0}\n{1}\n{2}\n{3}\n{4}\n{5}",
                request.Method.Method,
                this.ReadHeader(request, "Content-Encoding"),
                this.ReadHeader(request, "Content-Language"),
                this.ReadHeader(request, "Content-Length"),
                this.ReadHeader(request, "Content-Type"),
                this.ReadHeader(request, "x-ms-date")
            );
        }

        private static byte[] StringEncode(string text)
        {
            var encoding = new UTF8Encoding();
            return encoding.GetBytes(text);
        }

        private static string HashHMACHex(string keyHex, string message)
        {
            var hash = HashHMAC(HexDecode(keyHex), StringEncode(message));
            return HashEncode(hash);
        }

        private static string HashEncode(byte[] hash)
        {
            return Convert.ToBase64String(hash);
        }

        private static byte[] HashHMAC(byte[] key, byte[] message)
        {
            var hash = new HMACSHA256(key);
            return hash.ComputeHash(message);
        }

        private static byte[] HexDecode(string hex)
        {
            return Convert.FromBase64String(hex);
        }

        public async Task InitializePluginAsync()
        {
            await DoRunningRequest();
        }

        public Task DoRunningRequest()
        {
            return Task.FromResult<object>(null);
        }


        public void Dispose()
        {
        }


        public bool IsLicenseValid
        {
            get; set;
        }
    }
}
