/*
 * Locates the helper's data folder and its files, and reads and writes the user's settings as JSON
 * through DataContractJsonSerializer. AppPaths rebuilds every path from DataDirectory on each
 * access, so nothing is cached. ConfigStore.Save calls EnsureCreated before writing, while Load
 * only reads and turns a missing or unreadable file into null. AppConfig.IsComplete combines the
 * stored fields with a CredentialStore.HasPin call and two file-existence checks, so a config that
 * loads can still be incomplete when the profile or executable has been moved.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using VeltaNex.Security;

namespace VeltaNex.Core
{
    internal static class ProductInfo
    {
        public const string DisplayVersion = "0.2.0";
    }

    /// <summary>
    /// Every file the helper keeps lives in one folder under the user's local application data.
    /// </summary>
    internal static class AppPaths
    {
        public static string DataDirectory
        {
            // Recomputed on every access. The folder name is fixed, so every path below shares
            // this one root.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "teltaVik VPN Helper"); }
        }

        public static string ConfigFile { get { return Path.Combine(DataDirectory, "config.json"); } }
        public static string PinFile { get { return Path.Combine(DataDirectory, "pin.dat"); } }
        public static string TotpSecretFile { get { return Path.Combine(DataDirectory, "totp.dat"); } }
        public static string LicenseTokenFile { get { return Path.Combine(DataDirectory, "license.dat"); } }
        public static string ProfilesDirectory { get { return Path.Combine(DataDirectory, "profiles"); } }
        public static string UpdatesDirectory { get { return Path.Combine(DataDirectory, "updates"); } }

        /// <summary>
        /// CreateDirectory does nothing for a folder that already exists, so this can run before
        /// every save without harm.
        /// </summary>
        public static void EnsureCreated()
        {
            Directory.CreateDirectory(DataDirectory);
            Directory.CreateDirectory(ProfilesDirectory);
            Directory.CreateDirectory(UpdatesDirectory);
        }
    }

    /// <summary>
    /// Only members marked DataMember are written, under the JSON names given here. Renaming a
    /// property keeps the file format, but changing a Name breaks reading existing files.
    /// </summary>
    [DataContract]
    internal sealed class AppConfig
    {
        [DataMember(Name = "version")]
        public int Version { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "profilePath")]
        public string ProfilePath { get; set; }

        [DataMember(Name = "openVpnExePath")]
        public string OpenVpnExePath { get; set; }

        [DataMember(Name = "startWithWindows")]
        public bool StartWithWindows { get; set; }

        /// <summary>
        /// DataContractJsonSerializer stores an enum as its number, so renumbering or reordering
        /// TwoFactorMode's members changes how existing files read.
        /// </summary>
        [DataMember(Name = "twoFactorMode")]
        public TwoFactorMode TwoFactorMode { get; set; }

        [DataMember(Name = "totpIssuer")]
        public string TotpIssuer { get; set; }

        [DataMember(Name = "totpAccount")]
        public string TotpAccount { get; set; }

        [DataMember(Name = "totpDigits")]
        public int TotpDigits { get; set; }

        [DataMember(Name = "totpPeriod")]
        public int TotpPeriod { get; set; }

        [DataMember(Name = "totpAlgorithm")]
        public string TotpAlgorithm { get; set; }

        [DataMember(Name = "showTotpInTray")]
        public bool ShowTotpInTray { get; set; }

        [DataMember(Name = "showTotpInMainWindow")]
        public bool ShowTotpInMainWindow { get; set; }

        [DataMember(Name = "autoCheckUpdates")]
        public bool AutoCheckUpdates { get; set; }

        /// <summary>
        /// The same things SetupForm's Save insists on: a username, a saved PIN, and an existing
        /// profile and OpenVPN executable.
        /// </summary>
        public bool IsComplete()
        {
            // Evaluates left to right and stops at the first false, so CredentialStore.HasPin runs
            // only when a username is present, and each File.Exists runs only after its path is
            // non-blank.
            return !String.IsNullOrWhiteSpace(Username) &&
                CredentialStore.HasPin() &&
                !String.IsNullOrWhiteSpace(ProfilePath) && File.Exists(ProfilePath) &&
                !String.IsNullOrWhiteSpace(OpenVpnExePath) && File.Exists(OpenVpnExePath);
        }
    }

    internal static class ConfigStore
    {
        /// <summary>
        /// Returns null when there is no config file or it cannot be read.
        /// </summary>
        public static AppConfig Load()
        {
            // Any exception, a malformed JSON file included, lands in the catch below, so callers
            // cannot tell a missing file from a broken one.
            try
            {
                if (!File.Exists(AppPaths.ConfigFile))
                {
                    return null;
                }

                using (FileStream stream = File.OpenRead(AppPaths.ConfigFile))
                {
                    // ReadObject does not run constructors, so members absent from the JSON keep
                    // their type defaults: null strings, 0 numbers and false flags.
                    return new DataContractJsonSerializer(typeof(AppConfig)).ReadObject(stream) as AppConfig;
                }
            }
            catch
            {
                return null;
            }
        }

        public static void Save(AppConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            AppPaths.EnsureCreated();
            // FileMode.Create truncates an existing file first, so a failure inside WriteObject
            // can leave a partial file that Load later reports as null.
            using (FileStream stream = new FileStream(AppPaths.ConfigFile, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                new DataContractJsonSerializer(typeof(AppConfig)).WriteObject(stream, config);
            }
        }
    }
}
