/*
 * Activates, refreshes and deactivates a device's licence through JSON POSTs, and derives a local
 * licence state from the stored server answer without going online. Every server call goes through
 * PostAsync, which turns refusals, network errors and timeouts into LicenseServerException and
 * marks only coded refusals below 500 as definitive. Success bodies go to LicenseTokenStore
 * unchanged. GetLocalStatus later parses that same text as a LicenseToken, checks its device id
 * against DeviceIdentity, and compares its three dates with the current UTC time. EnsureLicensed
 * shows LicenseForm when the local state does not allow use.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using VeltaNex.Core;
using VeltaNex.Forms;
using VeltaNex.Security;

namespace VeltaNex.Licensing
{
    /// <summary>
    /// ExpiresAt is set only when the stored token parsed completely.
    /// </summary>
    internal sealed class LicenseStatus
    {
        public LocalLicenseState State { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    /// <summary>
    /// Talks to the licence server and checks the stored answer locally. Only a server's answer
    /// makes a licence valid; nothing is issued or signed here.
    /// </summary>
    internal static class LicenseManager
    {
        private const string ServerUrl = "https://license.example/api/v1/";

        public static LicenseStatus GetLocalStatus()
        {
            if (!LicenseTokenStore.HasToken())
            {
                return new LicenseStatus { State = LocalLicenseState.Missing };
            }

            LicenseToken token = ReadStoredToken();
            DateTime expiresAt, refreshAt, offlineUntil;
            // An unreadable token, a token for another device id (compared ignoring case), or any
            // date that fails to parse makes the whole licence Invalid.
            if (token == null ||
                !String.Equals(token.DeviceId, DeviceIdentity.GetDeviceId(), StringComparison.OrdinalIgnoreCase) ||
                !TryParseDate(token.ExpiresAt, out expiresAt) ||
                !TryParseDate(token.RefreshAt, out refreshAt) ||
                !TryParseDate(token.OfflineUntil, out offlineUntil))
            {
                return new LicenseStatus { State = LocalLicenseState.Invalid };
            }

            DateTime now = DateTime.UtcNow;
            // Checked from most to least severe, so the first deadline passed wins. With refreshAt
            // on day 10, offlineUntil on day 20 and expiresAt on day 30, a check on day 15 gives
            // RefreshDue and a check on day 25 gives OnlineRequired.
            LocalLicenseState state = now >= expiresAt ? LocalLicenseState.Expired
                : now >= offlineUntil ? LocalLicenseState.OnlineRequired
                : now >= refreshAt ? LocalLicenseState.RefreshDue
                : LocalLicenseState.Valid;
            return new LicenseStatus { State = state, ExpiresAt = expiresAt };
        }

        /// <summary>
        /// Asks for a licence with LicenseForm when the stored one does not allow connecting.
        /// </summary>
        public static bool EnsureLicensed()
        {
            // Only Valid and RefreshDue pass, so a due refresh does not block use.
            if (IsUsable(GetLocalStatus().State))
            {
                return true;
            }

            using (LicenseForm form = new LicenseForm())
            {
                // The dialog's result is ignored. The state is read again from the stored token
                // afterwards, so only what the form changed in the store matters.
                form.ShowDialog();
            }
            return IsUsable(GetLocalStatus().State);
        }

        public static async Task ActivateAsync(string licenseKey)
        {
            string answer = await PostAsync("activate", new LicenseRequest { LicenseKey = licenseKey, DeviceId = DeviceIdentity.GetDeviceId() }).ConfigureAwait(false);
            // The raw body is saved without being parsed here. If GetLocalStatus cannot read it
            // later, the licence shows as Invalid.
            LicenseTokenStore.SaveToken(answer);
        }

        public static async Task RefreshAsync()
        {
            LicenseToken token = ReadStoredToken();
            try
            {
                // With no readable stored token, the request still goes out with the token left
                // out, because LicenseRequest omits null members.
                string answer = await PostAsync("validate", new LicenseRequest { Token = token == null ? null : token.Token, DeviceId = DeviceIdentity.GetDeviceId() }).ConfigureAwait(false);
                LicenseTokenStore.SaveToken(answer);
            }
            catch (LicenseServerException ex) when (ex.IsDefinitiveRejection)
            {
                // A definitive rejection removes the stored token before rethrowing. Other
                // failures keep it, so a network outage does not lose the licence.
                LicenseTokenStore.DeleteToken();
                throw;
            }
        }

        public static async Task DeactivateAsync()
        {
            LicenseToken token = ReadStoredToken();
            await PostAsync("deactivate", new LicenseRequest { Token = token == null ? null : token.Token, DeviceId = DeviceIdentity.GetDeviceId() }).ConfigureAwait(false);
            // Runs only after the server accepted; a failed call throws before this line and keeps
            // the token.
            LicenseTokenStore.DeleteToken();
        }

        private static bool IsUsable(LocalLicenseState state)
        {
            return state == LocalLicenseState.Valid || state == LocalLicenseState.RefreshDue;
        }

        private static LicenseToken ReadStoredToken()
        {
            try
            {
                // Any failure reading or parsing the stored text gives null, which callers treat
                // as having no token.
                using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(LicenseTokenStore.ReadToken())))
                {
                    return new DataContractJsonSerializer(typeof(LicenseToken)).ReadObject(stream) as LicenseToken;
                }
            }
            catch
            {
                return null;
            }
        }

        private static bool TryParseDate(string text, out DateTime value)
        {
            // Dates without an offset are read as UTC and all results are converted to UTC, which
            // matches the DateTime.UtcNow comparison in GetLocalStatus. The invariant culture
            // keeps the parse independent of the user's locale.
            return DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);
        }

        /// <summary>
        /// Returns the body of a success answer. A refusal with a code in its body is a rejection;
        /// a network failure, a server error or an unreadable answer is not.
        /// </summary>
        private static async Task<string> PostAsync(string action, LicenseRequest request)
        {
            // Adds TLS 1.2 to the process-wide allowed protocols without removing any already set.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            string json;
            using (MemoryStream stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(LicenseRequest)).WriteObject(stream, request);
                json = Encoding.UTF8.GetString(stream.ToArray());
            }

            try
            {
                using (HttpClient client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(30);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("VeltaNex/" + ProductInfo.DisplayVersion);
                    using (HttpResponseMessage response = await client.PostAsync(ServerUrl + action, new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                    {
                        // Read before the status check, because both a success and a refusal need
                        // the body.
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            return body;
                        }

                        // Stays null when the body is not a JSON error object, and that makes the
                        // failure non-definitive.
                        LicenseError error = null;
                        try
                        {
                            using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(body)))
                            {
                                error = new DataContractJsonSerializer(typeof(LicenseError)).ReadObject(stream) as LicenseError;
                            }
                        }
                        catch (SerializationException)
                        {
                        }

                        // Definitive only when the body has a non-blank code and the status is
                        // below 500. For example, 403 with a code is a rejection, while 503 with a
                        // code, or 403 with a plain-text body, is not.
                        bool rejection = error != null && !String.IsNullOrWhiteSpace(error.Code) && (int)response.StatusCode < 500;
                        // Prefers the server's message; otherwise it builds one from the status,
                        // such as "The license server answered 502 Bad Gateway.".
                        string message = error != null && !String.IsNullOrWhiteSpace(error.Message)
                            ? error.Message
                            : "The license server answered " + (int)response.StatusCode + " " + response.ReasonPhrase + ".";
                        throw new LicenseServerException(message, error == null ? null : error.Code, rejection);
                    }
                }
            }
            catch (LicenseServerException)
            {
                // Rethrown unchanged, so the filter below never wraps it a second time.
                throw;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is IOException)
            {
                // HttpClient reports its 30-second timeout as TaskCanceledException, so timeouts
                // also end up here as non-definitive failures. Exception types outside this filter
                // pass through unwrapped.
                throw new LicenseServerException("The license server could not be reached. " + ex.Message, null, false, ex);
            }
        }

        [DataContract]
        private sealed class LicenseRequest
        {
            /// <summary>
            /// EmitDefaultValue false leaves null keys and tokens out of the JSON. Activate
            /// therefore sends no token, and validate and deactivate send no licence key.
            /// </summary>
            [DataMember(Name = "licenseKey", EmitDefaultValue = false)]
            public string LicenseKey { get; set; }

            [DataMember(Name = "token", EmitDefaultValue = false)]
            public string Token { get; set; }

            /// <summary>
            /// Written even when null, since EmitDefaultValue keeps its default here.
            /// </summary>
            [DataMember(Name = "deviceId")]
            public string DeviceId { get; set; }
        }

        /// <summary>
        /// The server's success answer, stored as it came.
        /// </summary>
        [DataContract]
        private sealed class LicenseToken
        {
            /// <summary>
            /// These names must match the fields of the server's success body, because that body is
            /// what GetLocalStatus parses.
            /// </summary>
            [DataMember(Name = "token")]
            public string Token { get; set; }

            [DataMember(Name = "deviceId")]
            public string DeviceId { get; set; }

            /// <summary>
            /// Dates stay as text and are parsed by TryParseDate on every status check.
            /// </summary>
            [DataMember(Name = "expiresAt")]
            public string ExpiresAt { get; set; }

            [DataMember(Name = "refreshAt")]
            public string RefreshAt { get; set; }

            [DataMember(Name = "offlineUntil")]
            public string OfflineUntil { get; set; }
        }

        [DataContract]
        private sealed class LicenseError
        {
            [DataMember(Name = "code")]
            public string Code { get; set; }

            [DataMember(Name = "message")]
            public string Message { get; set; }
        }
    }
}
