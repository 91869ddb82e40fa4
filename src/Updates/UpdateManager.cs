/*
 * Checks a fixed JSON manifest for a newer release, downloads the installer it names and starts
 * it. CheckForUpdateAsync returns the manifest only when its version is higher than the running
 * one. That manifest then goes to DownloadInstallerAsync, which streams the file to the updates
 * folder, reports percent progress and checks its SHA-256 before returning the path for
 * LaunchInstaller. Both paths validate the manifest, so version, URL and hash must be present and
 * the URL must be absolute HTTPS.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using VeltaNex.Core;

namespace VeltaNex.Updates
{
    internal static class UpdateManager
    {
        public static bool IsConfigured
        {
            get { return !String.IsNullOrWhiteSpace("https://downloads.example/helper/update.json"); }
        }

        public static async Task<UpdateManifest> CheckForUpdateAsync()
        {
            if (!IsConfigured)
            {
                return null;
            }

            // OR-ing adds TLS 1.2 to the process-wide allowed protocols without removing any that
            // are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (HttpClient client = CreateHttpClient())
            using (HttpResponseMessage response = await client.GetAsync("https://downloads.example/helper/update.json").ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(UpdateManifest));
                    // A null result, such as from a JSON null body, is reported by
                    // ValidateManifest as an empty response.
                    UpdateManifest manifest = serializer.ReadObject(stream) as UpdateManifest;
                    ValidateManifest(manifest);

                    Version latest;
                    if (!Version.TryParse(manifest.Version, out latest))
                    {
                        throw new InvalidOperationException("The update server returned an invalid version number.");
                    }

                    Version current;
                    // An unparsable local version counts as 0.0.0, so any valid remote version is
                    // treated as newer.
                    if (!Version.TryParse(ProductInfo.DisplayVersion, out current))
                    {
                        current = new Version(0, 0, 0);
                    }

                    // The remote version must be strictly greater: 1.4.0 against 1.3.9 returns the
                    // manifest, while equal versions return null.
                    return latest.CompareTo(current) > 0 ? manifest : null;
                }
            }
        }

        public static async Task<string> DownloadInstallerAsync(UpdateManifest manifest, IProgress<int> progress)
        {
            ValidateManifest(manifest);
            AppPaths.EnsureCreated();

            string installerPath = Path.Combine(AppPaths.UpdatesDirectory, "teltaVik-VPN-Helper-Setup-" + manifest.Version + ".exe");
            // Any earlier download of the same version is removed first, because the file is
            // opened below with CreateNew, which fails if the file exists.
            if (File.Exists(installerPath))
            {
                File.Delete(installerPath);
            }

            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (HttpClient client = CreateHttpClient())
            using (HttpResponseMessage response = await client.GetAsync(manifest.DownloadUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                // When the server sends no content length, no intermediate progress is reported,
                // only the final 100.
                long? total = response.Content.Headers.ContentLength;

                using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (FileStream output = new FileStream(installerPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    {
                        await output.WriteAsync(buffer, 0, read).ConfigureAwait(false);
                        received += read;
                        if (total.HasValue && total.Value > 0 && progress != null)
                        {
                            // Percent is computed from the bytes received so far and capped at
                            // 100, so 40,960 of 81,920 bytes gives 50.
                            int percent = (int)Math.Min(100, (received * 100) / total.Value);
                            progress.Report(percent);
                        }
                    }
                }
            }

            // 100 is reported only after the hash matches, because a mismatch throws first.
            VerifySha256(installerPath, manifest.Sha256);
            if (progress != null)
            {
                progress.Report(100);
            }
            return installerPath;
        }

        /// <summary>
        /// Starts the installer through the shell with a fixed set of switches and the installer's
        /// own folder as working directory. Process.Start returns without waiting for the installer
        /// to finish.
        /// </summary>
        public static void LaunchInstaller(string installerPath)
        {
            if (String.IsNullOrWhiteSpace(installerPath) || !File.Exists(installerPath))
            {
                throw new FileNotFoundException("The downloaded update installer was not found.", installerPath);
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = installerPath;
            startInfo.Arguments = "/SP- /VERYSILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS";
            startInfo.UseShellExecute = true;
            startInfo.WorkingDirectory = Path.GetDirectoryName(installerPath);
            Process.Start(startInfo);
        }

        private static HttpClient CreateHttpClient()
        {
            HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(30);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("VeltaNex/" + ProductInfo.DisplayVersion);
            return client;
        }

        private static void ValidateManifest(UpdateManifest manifest)
        {
            if (manifest == null)
            {
                throw new InvalidOperationException("The update server returned an empty response.");
            }

            // ReleaseNotes and Mandatory are not required.
            if (String.IsNullOrWhiteSpace(manifest.Version) || String.IsNullOrWhiteSpace(manifest.DownloadUrl) || String.IsNullOrWhiteSpace(manifest.Sha256))
            {
                throw new InvalidOperationException("The update manifest is incomplete.");
            }

            Uri uri;
            // Relative URLs and any scheme other than https are refused.
            if (!Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out uri) || !String.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The update installer must be downloaded over HTTPS.");
            }
        }

        /// <summary>
        /// Compares the file's SHA-256, as 64 uppercase hex characters, with the manifest's hash.
        /// On a mismatch it deletes the file, ignoring delete errors, and throws.
        /// </summary>
        private static void VerifySha256(string filePath, string expectedHash)
        {
            string normalized = NormalizeHash(expectedHash);
            // SHA-256 is 32 bytes, so its hex form must be 64 characters after normalizing.
            if (normalized.Length != 64)
            {
                throw new InvalidOperationException("The update manifest contains an invalid SHA-256 hash.");
            }

            string actual;
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                byte[] hash = sha256.ComputeHash(stream);
                System.Text.StringBuilder builder = new System.Text.StringBuilder(hash.Length * 2);
                foreach (byte value in hash)
                {
                    builder.Append(value.ToString("X2"));
                }
                actual = builder.ToString();
            }

            if (!String.Equals(actual, normalized, StringComparison.OrdinalIgnoreCase))
            {
                try { File.Delete(filePath); } catch { }
                throw new InvalidOperationException("The downloaded update failed SHA-256 verification and was deleted.");
            }
        }

        /// <summary>
        /// Removes spaces and dashes and upper-cases the rest, so "ab-cd ef" becomes "ABCDEF".
        /// </summary>
        private static string NormalizeHash(string hash)
        {
            return (hash ?? String.Empty).Replace(" ", String.Empty).Replace("-", String.Empty).Trim().ToUpperInvariant();
        }
    }

    /// <summary>
    /// Maps the lower-camel JSON keys to these properties. Members missing from the JSON keep their
    /// defaults; for example, Mandatory stays false.
    /// </summary>
    [DataContract]
    internal sealed class UpdateManifest
    {
        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "downloadUrl")]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        [DataMember(Name = "releaseNotes")]
        public string ReleaseNotes { get; set; }

        [DataMember(Name = "mandatory")]
        public bool Mandatory { get; set; }
    }
}
