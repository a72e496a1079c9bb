using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WelleVik
{
    // Storico degli account collegati per provider (una riga: provider, e-mail), nella cartella dati.
    internal static class AccountHistoryStore
    {
        private static string StorePath
        {
            get { return Path.Combine(AppConfig.DataFolder, "account_history.txt"); }
        }

        /// <summary>
        /// Blank input is ignored, and so is an address already stored for this provider in any
        /// letter case. Anything else is appended.
        /// </summary>
        public static void RememberEmail(string provider, string email)
        {
            string value = (email ?? string.Empty).Trim();
            if (value.Length == 0 || GetEmails(provider).Contains(value, StringComparer.OrdinalIgnoreCase)) return;
            Directory.CreateDirectory(AppConfig.DataFolder);
            File.AppendAllText(StorePath, provider + "\t" + value + Environment.NewLine);
        }

        /// <summary>
        /// Returned newest first, since lines are appended. A missing file gives an empty list, and
        /// lines without a tab are skipped.
        /// </summary>
        public static List<string> GetEmails(string provider)
        {
            if (!File.Exists(StorePath)) return new List<string>();
            return File.ReadAllLines(StorePath).Select(line => line.Split('\t'))
                .Where(parts => parts.Length >= 2 && string.Equals(parts[0], provider, StringComparison.OrdinalIgnoreCase))
                .Select(parts => parts[1]).Reverse().ToList();
        }
    }
}
