using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelleVik
{
    // Credenziali Synology per remote, nella cartella dati: una riga con remote, indirizzo WebDAV, utente, password protetta e certificato accettato.
    internal static class SynologyCredentialStore
    {
        /// <summary>
        /// Serializes access within this process only; the file itself is not locked.
        /// </summary>
        private static readonly object Sync = new object();

        private static string StorePath
        {
            get { return Path.Combine(AppConfig.DataFolder, "synology_credentials.txt"); }
        }

        public static void Save(string remote, string url, string userName, string password, bool acceptUntrustedCertificate)
        {
            lock (Sync)
            {
                // Drops any existing line for this remote (case-insensitive) and appends the new
                // one at the end.
                var lines = OtherLines(remote);
                // Fields are separated by tabs, and the password is written only in
                // CredentialProtector form.
                lines.Add(string.Join("\t", remote, url, userName ?? string.Empty, CredentialProtector.Protect(password ?? string.Empty), acceptUntrustedCertificate ? "1" : "0"));
                Directory.CreateDirectory(AppConfig.DataFolder);
                File.WriteAllLines(StorePath, lines);
            }
        }

        public static bool AcceptsUntrustedCertificate(string remote)
        {
            lock (Sync)
            {
                if (!File.Exists(StorePath)) return false;
                // A missing file, a short line or any value other than "1" counts as not accepted.
                return File.ReadAllLines(StorePath).Select(line => line.Split('\t')).Any(parts => parts.Length >= 5 && string.Equals(parts[0], remote, StringComparison.OrdinalIgnoreCase) && parts[4] == "1");
            }
        }

        public static void Delete(string remote)
        {
            lock (Sync)
            {
                if (File.Exists(StorePath)) File.WriteAllLines(StorePath, OtherLines(remote));
            }
        }

        private static List<string> OtherLines(string remote)
        {
            if (!File.Exists(StorePath)) return new List<string>();
            // Blank lines are removed on every rewrite.
            return File.ReadAllLines(StorePath).Where(line => line.Length > 0 && !string.Equals(line.Split('\t')[0], remote, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
