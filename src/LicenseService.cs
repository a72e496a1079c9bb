/*
 * Works out the trial state and checks the shape of activation counter-codes against a code
 * derived for this computer. The machine code is a hash of the operating system's machine
 * identity, cut into four five-character groups, and TryActivate compares the first four groups of
 * a counter-code with it. GetStatus reads a two-line record (first start, last time seen) from the
 * data folder and takes the earlier of that start and the profile's TrialStartedUtc. It rewrites
 * the record on every call, so the last-seen time only moves forward. Every status it builds has
 * IsActivated false, and TryActivate returns false on every path with a reason in message.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WelleVik
{
    internal sealed class LicenseStatus
    {
        public bool IsActivated { get; set; }
        public bool IsTrialExpired { get; set; }
        public int TrialDaysRemaining { get; set; }
        public DateTime TrialExpiresLocal { get; set; }

        /// <summary>
        /// The text depends only on IsTrialExpired and TrialDaysRemaining; IsActivated is not read
        /// here, so a status with it set still shows a trial line.
        /// </summary>
        public string DisplayText
        {
            get
            {
                return IsTrialExpired
                    ? Localization.L("Licenza: TRIAL SCADUTA - attivazione necessaria")
                    : Localization.L("Licenza: TRIAL LIMITATA - max 1 GB per backup - giorni rimanenti: ") + TrialDaysRemaining;
            }
        }
    }

    // Licenza: prova di 10 giorni dal primo avvio, poi attivazione con il controcodice del produttore.
    // La chiave di firma del produttore non fa parte dei sorgenti: nessun controcodice puo essere
    // verificato, quindi l'attivazione viene sempre rifiutata e IsActivated resta falso.
    internal static class LicenseService
    {
        /// <summary>
        /// Added to the start in GetStatus: a trial started at noon UTC expires at noon UTC ten
        /// days later.
        /// </summary>
        private const int TrialDays = 10;

        // Registro del programma fuori dai profili: primo avvio e ultimo orario visto (UTC "o").
        private static string TrialRecordPath
        {
            get { return Path.Combine(AppConfig.DataFolder, "trial.dat"); }
        }

        private static string ActivationPath
        {
            get { return Path.Combine(AppConfig.DataFolder, "licenza.emmeactivation"); }
        }

        /// <summary>
        /// Identity sources are tried in order: the Windows registry MachineGuid, then
        /// /etc/machine-id, then the machine name. A registry exception is swallowed so that the
        /// fallbacks still run.
        /// </summary>
        public static string GetMachineCode()
        {
            string identity = null;
            try
            {
                identity = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            }
            catch
            {
            }
            if (string.IsNullOrWhiteSpace(identity) && File.Exists("/etc/machine-id")) identity = File.ReadAllText("/etc/machine-id").Trim();
            if (string.IsNullOrWhiteSpace(identity)) identity = Environment.MachineName;
            using (SHA256 sha = SHA256.Create())
            {
                // The upper-cased identity is hashed with SHA-256 after a fixed prefix, and only
                // the first 10 bytes are kept, giving 20 upper-case hex characters; identities
                // that differ only in letter case give the same code.
                string hex = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("ZalnoNia|" + identity.ToUpperInvariant())).Take(10).Select(b => b.ToString("X2")));
                // The 20 characters are cut at offsets 0, 5, 10 and 15 into four groups joined by
                // dashes, e.g. "ABCDE-F0123-45678-9ABCD".
                return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 5, 5)));
            }
        }

        public static LicenseStatus GetStatus(AppConfig config)
        {
            DateTime now = DateTime.UtcNow;
            // first and lastSeen start at the current time, so a missing, unreadable or unparsable
            // record makes the trial begin now.
            DateTime first = now;
            DateTime lastSeen = now;
            try
            {
                string[] record = File.Exists(TrialRecordPath) ? File.ReadAllLines(TrialRecordPath) : new string[0];
                if (record.Length > 0) first = ParseUtc(record[0], now);
                if (record.Length > 1) lastSeen = ParseUtc(record[1], now);
            }
            catch
            {
            }
            // Vale la data piu vecchia tra il registro e il profilo; l'orologio riportato indietro non allunga la prova.
            DateTime start = config == null ? first : new DateTime(Math.Min(first.Ticks, ParseUtc(config.TrialStartedUtc, first).Ticks), DateTimeKind.Utc);
            // When the record's last-seen time is ahead of the clock, that time is used instead:
            // with lastSeen two days ahead of UtcNow, expiry and remaining days are computed as if
            // two days had passed.
            if (lastSeen > now) now = lastSeen;
            try
            {
                Directory.CreateDirectory(AppConfig.DataFolder);
                // The record keeps first, not the combined start, together with the possibly
                // advanced now, so the next call never reads an earlier lastSeen; write failures
                // are ignored and the status is still returned.
                File.WriteAllLines(TrialRecordPath, new[] { first.ToString("o"), now.ToString("o") });
            }
            catch
            {
            }

            DateTime expires = start.AddDays(TrialDays);
            // Remaining days round up and stop at zero: 2.3 days left gives 3, 0.1 gives 1, and an
            // expiry already passed gives 0 with IsTrialExpired true.
            return new LicenseStatus
            {
                IsActivated = false,
                IsTrialExpired = now >= expires,
                TrialDaysRemaining = Math.Max(0, (int)Math.Ceiling((expires - now).TotalDays)),
                TrialExpiresLocal = expires.ToLocalTime()
            };
        }

        /// <summary>
        /// Validates the counter-code step by step and uses message to report why it is refused.
        /// </summary>
        public static bool TryActivate(string code, out string message)
        {
            // Whitespace anywhere, line breaks included, is removed and letters are upper-cased,
            // so spaced or lower-case input still matches; null behaves as empty.
            string text = new string((code ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            string[] groups = text.Split('-');
            // The first failing check sets the message. Characters outside A–Z, 0–9 and '-', or an
            // empty group (a leading, trailing or doubled dash), fail the format check. Fewer than
            // five groups is incomplete, and the first four groups must equal GetMachineCode.
            // Example: on a computer with code "11111-22222-33333-44444", the input
            // "11111-22222-33333-44444-XYZ" passes all of these checks and gets the signature
            // message.
            if (text.Length == 0)
                message = Localization.L("Controcodice non valido.");
            else if (!text.All(c => c == '-' || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')) || groups.Any(g => g.Length == 0))
                message = Localization.L("Formato del controcodice non riconosciuto.");
            else if (groups.Length < 5)
                message = Localization.L("Controcodice incompleto.");
            else if (string.Join("-", groups.Take(4)) != GetMachineCode())
                message = Localization.L("Il controcodice appartiene a un altro computer.");
            else
                message = Localization.L("Firma del controcodice non valida.");
            // Each branch only chooses a message, so the result is false for any input.
            return false;
        }

        /// <summary>
        /// Removes the activation file from the data folder when it exists and does nothing
        /// otherwise; a delete failure reaches the caller.
        /// </summary>
        public static void Deactivate()
        {
            if (File.Exists(ActivationPath)) File.Delete(ActivationPath);
        }

        /// <summary>
        /// Uses the invariant culture with RoundtripKind so that values written with the "o" format
        /// keep their UTC kind. Text without a zone is read as local time and converted, and null
        /// or unparsable text yields fallback.
        /// </summary>
        private static DateTime ParseUtc(string value, DateTime fallback)
        {
            DateTime parsed;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed) ? parsed.ToUniversalTime() : fallback;
        }
    }
}
