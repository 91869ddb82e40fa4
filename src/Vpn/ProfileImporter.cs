/*
 * Imports an OpenVPN profile by copying it, and every file its directives reference, into a folder
 * named after the profile under the profiles directory. Import reads each line through
 * SplitDirective and resolves file arguments of the listed directives against the profile's own
 * folder. It rewrites those arguments to bare quoted file names, then copies the files and writes
 * the rewritten profile beside them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using VeltaNex.Core;

namespace VeltaNex.Vpn
{
    internal sealed class ProfileImportResult
    {
        public string ImportedProfilePath { get; set; }
    }

    /// <summary>
    /// Copies a profile and every file it names into the private profiles folder, so the imported
    /// profile keeps working once the source folder is gone.
    /// </summary>
    internal static class ProfileImporter
    {
        /// <summary>
        /// Directives whose first argument is a file path; names match without regard to case.
        /// </summary>
        private static readonly HashSet<string> FileDirectives = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ca", "cert", "key", "pkcs12", "tls-auth", "tls-crypt", "tls-crypt-v2", "crl-verify", "extra-certs", "secret"
        };

        public static ProfileImportResult Import(string sourcePath)
        {
            if (String.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                throw new FileNotFoundException("The selected OpenVPN profile was not found.", sourcePath);
            }

            string sourceFolder = Path.GetDirectoryName(Path.GetFullPath(sourcePath));
            string[] lines = File.ReadAllLines(sourcePath);
            // Keyed by file name without regard to case. Two references with the same file name
            // from different folders therefore end up as one copy, taken from the later one.
            Dictionary<string, string> copies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < lines.Length; i++)
            {
                string[] parts = SplitDirective(lines[i]);
                // An argument of [inline] means the material sits in the profile itself, so the
                // line is left as is.
                if (parts == null || !FileDirectives.Contains(parts[0]) || parts[1] == "[inline]")
                {
                    continue;
                }

                string referenced = Path.IsPathRooted(parts[1]) ? parts[1] : Path.Combine(sourceFolder, parts[1]);
                if (!File.Exists(referenced))
                {
                    // Import stops before anything is written when a referenced file is missing.
                    throw new FileNotFoundException("The profile's " + parts[0] + " file was not found: " + referenced, referenced);
                }

                string name = Path.GetFileName(referenced);
                copies[name] = referenced;
                // The copies lie beside the profile, and OpenVPN runs in the profile's folder.
                lines[i] = parts[0] + " \"" + name + "\"" + parts[2];
            }

            AppPaths.EnsureCreated();
            string targetFolder = Path.Combine(AppPaths.ProfilesDirectory, Path.GetFileNameWithoutExtension(sourcePath));
            Directory.CreateDirectory(targetFolder);
            foreach (KeyValuePair<string, string> copy in copies)
            {
                // Existing copies are overwritten, so importing the same profile again refreshes
                // them.
                File.Copy(copy.Value, Path.Combine(targetFolder, copy.Key), true);
            }

            string profilePath = Path.Combine(targetFolder, Path.GetFileName(sourcePath));
            File.WriteAllLines(profilePath, lines);
            return new ProfileImportResult { ImportedProfilePath = profilePath };
        }

        /// <summary>
        /// Splits "name file rest" into the directive, the (unquoted) file and the rest of the line;
        /// null for comments, blank lines and directives without an argument.
        /// </summary>
        private static string[] SplitDirective(string line)
        {
            string text = line.Trim();
            // Lines starting with '<' open or close inline blocks and carry no file argument.
            if (text.Length == 0 || text[0] == '#' || text[0] == ';' || text[0] == '<')
            {
                return null;
            }

            int space = text.IndexOfAny(new[] { ' ', '\t' });
            if (space < 0)
            {
                return null;
            }

            string name = text.Substring(0, space);
            string rest = text.Substring(space).TrimStart();
            int end;
            string file;
            // A quoted argument ends at the next quote, and the index moves past it: for "my
            // ca.crt" x the file is my ca.crt and the rest is " x". An unclosed quote falls to the
            // unquoted branch, which keeps the quote in the file name.
            if (rest.StartsWith("\"") && (end = rest.IndexOf('"', 1)) > 0)
            {
                file = rest.Substring(1, end - 1);
                end++;
            }
            else
            {
                end = rest.IndexOfAny(new[] { ' ', '\t' });
                if (end < 0)
                {
                    end = rest.Length;
                }
                file = rest.Substring(0, end);
            }

            return new[] { name, file, rest.Substring(end) };
        }
    }
}
