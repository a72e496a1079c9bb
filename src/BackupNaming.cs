/*
 * Derives backup names and a family identifier from an AppConfig, and decides whether an existing
 * backup file or folder belongs to the current configuration's family. GetFamilyId hashes the
 * archive or encryption mode together with the normalized, sorted source list. BelongsToFamily
 * compares that value against, in order, the identifier stored in an .emmebackup file, the
 * BackupCatalog entry, a legacy marker file and finally the item name. WriteFamilyMarker records
 * the identifier in BackupCatalog, and the migration methods move identifiers out of legacy marker
 * files into the catalog and then delete those files.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace WelleVik
{
    internal static class BackupNaming
    {
        /// <summary>
        /// Legacy marker file name. It sits inside a backup-set directory, or is appended directly
        /// to a file's full path, so "X.zip" pairs with "X.zip.zalnonia_family".
        /// </summary>
        private const string DirectoryMarkerName = ".zalnonia_family";

        /// <summary>
        /// Establishes a stable identifier for the current source/destination layout.
        /// It intentionally excludes time and retention settings. The identifier remains stable
        /// when only backup options change, but changes when the selected source or safety layout changes.
        /// </summary>
        public static string GetFamilyId(AppConfig config)
        {
            // Blank entries are dropped and the rest are normalized and sorted case-insensitively,
            // so order, case, slash style and trailing separators do not change the id; for
            // example "d:/Docs/" and "C:\Work" become "C:\WORK" then "D:\DOCS".
            var normalizedSources = (config.Sources ?? new System.Collections.Generic.List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(NormalizeForIdentity)
                .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The archive format takes precedence over the encryption flags: with
            // ProprietaryArchive set, EncryptionEnabled and EncryptIndividualFiles have no effect
            // on the id.
            string encryption = config.ProprietaryArchive
                ? "EMMEBACKUP"
                : config.EncryptionEnabled
                    ? (config.EncryptIndividualFiles ? "CRYPTFILES" : "CRYPTARCHIVE")
                    : "DIRECT";

            // With no sources the identity is just the mode plus a separator, e.g. "DIRECT|", so
            // all source-less configurations with the same mode share one id.
            string identity = encryption + "|" + string.Join("|", normalizedSources.ToArray());
            return ShortHash(identity);
        }

        public static string GetSetPrefix(AppConfig config)
        {
            // The prefix holds only the readable label, sanitized and cut to 44 characters, and
            // not the family id; a single source "C:\Users\Docs" gives "Backup_Docs_".
            return "Backup_" + Sanitize(BuildReadableLabel(config), 44) + "_";
        }

        public static string CreateBaseName(AppConfig config, DateTime when)
        {
            // The time is appended as yyyyMMdd_HHmmss, so two sets created within the same second
            // for the same label get the same name.
            return GetSetPrefix(config) + when.ToString("yyyyMMdd_HHmmss");
        }

        public static string CreateProprietaryFileName(DateTime when)
        {
            // Format: Backup_yyyyMMdd_HHmm.emmebackup.
            return "Backup_" + when.ToString("yyyyMMdd_HHmm") + ".emmebackup";
        }

        /// <summary>
        /// Records the set's family id in BackupCatalog and removes any legacy marker file; a blank
        /// path does nothing.
        /// </summary>
        public static void WriteFamilyMarker(string backupSetPath, AppConfig config)
        {
            if (string.IsNullOrWhiteSpace(backupSetPath))
                return;

            string familyId = GetFamilyId(config);
            // Registration runs outside the try, so a catalog failure reaches the caller, while
            // failures deleting the legacy marker are ignored.
            BackupCatalog.Register(backupSetPath, familyId);
            try
            {
                // Remove a legacy visible marker, if any.
                string visibleLegacy = LongPathSupport.DirectoryExists(backupSetPath)
                    ? Path.Combine(backupSetPath, DirectoryMarkerName)
                    : backupSetPath + DirectoryMarkerName;
                if (File.Exists(visibleLegacy)) File.Delete(visibleLegacy);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first source that yields an identifier decides the answer, even if a later one would
        /// disagree; all comparisons ignore case.
        /// </summary>
        public static bool BelongsToFamily(System.IO.FileSystemInfo item, AppConfig config)
        {
            if (item == null)
                return false;

            string expected = GetFamilyId(config);

            // The .emmebackup file itself carries its family identifier.
            string fileFamily;
            // Only a successful TryReadFamilyId decides here; an unreadable .emmebackup file falls
            // through to the catalog lookup.
            if (item is FileInfo && item.Extension.Equals(".emmebackup", StringComparison.OrdinalIgnoreCase)
                && ProprietaryBackupService.TryReadFamilyId(item.FullName, out fileFamily))
            {
                return string.Equals(fileFamily, expected, StringComparison.OrdinalIgnoreCase);
            }

            // The app-private catalog maps backup paths to family IDs.
            string catalogFamily;
            if (BackupCatalog.TryGetFamily(item.FullName, out catalogFamily))
            {
                return string.Equals(catalogFamily, expected, StringComparison.OrdinalIgnoreCase);
            }

            // Any I/O error while reading the marker is swallowed, and the name check below runs
            // instead.
            try
            {
                // Legacy marker file next to or inside the backup set.
                string markerPath = (item is System.IO.DirectoryInfo)
                    ? Path.Combine(item.FullName, DirectoryMarkerName)
                    : item.FullName + DirectoryMarkerName;
                // Marker content is trimmed before comparing, so a trailing newline in the file
                // does not matter.
                if (System.IO.File.Exists(markerPath))
                    return string.Equals((System.IO.File.ReadAllText(markerPath) ?? string.Empty).Trim(), expected, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
            }

            // Fall back to the family token embedded in the name.
            string token = "_" + expected + "_";
            // The id matches only when surrounded by underscores; with id "1A2B3C4D",
            // "Backup_1A2B3C4D_x" matches but "Backup_1A2B3C4D.zip" does not.
            return item.Name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }


        /// <summary>
        /// Blank, cloud and missing destinations are skipped, and only top-level files and then
        /// directories named "Backup_*" are scanned. An enumeration error silently stops the scan,
        /// leaving later items unmigrated.
        /// </summary>
        public static void MigrateLegacyMarkersInDestination(string destination)
        {
            if (string.IsNullOrWhiteSpace(destination) || CloudSupport.IsCloudPath(destination))
                return;

            try
            {
                if (!System.IO.Directory.Exists(destination))
                    return;

                var root = new System.IO.DirectoryInfo(destination);
                foreach (var file in root.GetFiles("Backup_*", System.IO.SearchOption.TopDirectoryOnly))
                    MigrateLegacyMarker(file);
                foreach (var dir in root.GetDirectories("Backup_*", System.IO.SearchOption.TopDirectoryOnly))
                    MigrateLegacyMarker(dir);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A non-blank marker's trimmed content is registered for the item's path and then the
        /// marker is deleted. A blank marker is deleted without registering anything, and any error
        /// leaves the marker in place.
        /// </summary>
        public static void MigrateLegacyMarker(System.IO.FileSystemInfo item)
        {
            if (item == null)
                return;
            try
            {
                string marker = (item is System.IO.DirectoryInfo)
                    ? Path.Combine(item.FullName, DirectoryMarkerName)
                    : item.FullName + DirectoryMarkerName;
                if (!System.IO.File.Exists(marker))
                    return;
                string family = (System.IO.File.ReadAllText(marker) ?? string.Empty).Trim();
                if (!string.IsNullOrWhiteSpace(family))
                    BackupCatalog.Register(item.FullName, family);
                System.IO.File.Delete(marker);
            }
            catch
            {
            }
        }

        public static void DeleteFamilyMarker(System.IO.FileSystemInfo item)
        {
            if (item == null)
                return;
            // The catalog entry is removed outside the try, before the legacy marker is deleted;
            // failures deleting the marker are ignored.
            BackupCatalog.Remove(item.FullName);
            try
            {
                string marker = (item is System.IO.DirectoryInfo)
                    ? Path.Combine(item.FullName, DirectoryMarkerName)
                    : item.FullName + DirectoryMarkerName;
                if (System.IO.File.Exists(marker))
                    System.IO.File.Delete(marker);
            }
            catch
            {
            }
        }

        public static string GetReadableLabel(AppConfig config)
        {
            return BuildReadableLabel(config);
        }

        /// <summary>
        /// No usable sources give "Sorgente". Several sources give "Selezione", or
        /// "&lt;provider&gt;_Selezione" when all of them are cloud paths. A single local source
        /// goes through SourceLabel.
        /// </summary>
        private static string BuildReadableLabel(AppConfig config)
        {
            var rawSources = (config.Sources ?? new System.Collections.Generic.List<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .ToList();

            if (rawSources.Count == 0)
                return "Sorgente";

            bool allCloud = rawSources.All(CloudSupport.IsCloudPath);
            if (allCloud)
            {
                var providers = rawSources
                    .Select(CloudSupport.ProviderNameFromCloudPath)
                    .Where(p => !string.IsNullOrWhiteSpace(p))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // Several distinct providers, or none named, collapse to "Cloud".
                string provider = providers.Count == 1
                    ? providers[0]
                    : "Cloud";

                if (rawSources.Count > 1)
                    return provider + "_Selezione";

                // A single cloud source uses the last segment of its sub-path, so provider P with
                // sub-path "Foto/Viaggi/" gives "P_Viaggi"; an empty sub-path gives just the
                // provider.
                string part = CloudSupport.CloudSubPath(rawSources[0]);
                if (string.IsNullOrWhiteSpace(part))
                    return provider;

                string normalized = part.TrimEnd('\\', '/');
                string leaf = normalized.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                if (!string.IsNullOrWhiteSpace(leaf))
                    return provider + "_" + leaf;
                return provider;
            }

            if (rawSources.Count > 1)
                return "Selezione";

            return SourceLabel(rawSources[0]);
        }

        private static string SourceLabel(string source)
        {
            // UNC paths yield the share, so "\\server\share\dir" gives "share" and a bare
            // "\\server" gives "server"; only backslash prefixes are recognized.
            if (source.StartsWith("\\\\"))
            {
                var parts = source.Trim('\\', '/').Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2) return parts[1]; // computer, then share
                if (parts.Length == 1) return parts[0];
            }

            string normalized = source.TrimEnd('\\', '/');
            string name = Path.GetFileName(normalized);
            // A drive root such as "D:\" trims to "D:", which has no file name, so it becomes
            // "D_Drive".
            if (string.IsNullOrWhiteSpace(name) && normalized.Length >= 2 && normalized[1] == ':')
                name = normalized.Substring(0, 1) + "_Drive";
            return string.IsNullOrWhiteSpace(name) ? "Sorgente" : name;
        }

        private static string NormalizeForIdentity(string value)
        {
            // A drive root such as "c:/" normalizes to "C:".
            string normalized = (value ?? string.Empty).Trim().Replace('/', '\\').TrimEnd('\\');
            return normalized.ToUpperInvariant();
        }

        private static string ShortHash(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                var sb = new StringBuilder(8);
                // Only the first 4 digest bytes are kept, as 8 uppercase hex characters, so the id
                // is a 32-bit value.
                for (int i = 0; i < 4; i++)
                    sb.Append(bytes[i].ToString("X2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Invalid file-name characters become '_', spaces become '-', and runs of '-' collapse, so
        /// "My  Docs" becomes "My-Docs". Trailing '-' or '_' are trimmed only when truncation to
        /// maxLength happens, and a blank result falls back to "Sorgente".
        /// </summary>
        private static string Sanitize(string value, int maxLength)
        {
            string s = string.IsNullOrWhiteSpace(value) ? "Sorgente" : value.Trim();
            foreach (char c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '_');
            s = s.Replace(' ', '-');
            while (s.Contains("--")) s = s.Replace("--", "-");
            if (s.Length > maxLength) s = s.Substring(0, maxLength).TrimEnd('-', '_');
            return string.IsNullOrWhiteSpace(s) ? "Sorgente" : s;
        }

        private static void TryHide(string path)
        {
            try
            {
                System.IO.File.SetAttributes(path, System.IO.File.GetAttributes(path) | FileAttributes.Hidden);
            }
            catch
            {
            }
        }
    }
}
