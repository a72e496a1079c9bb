using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace WelleVik
{
    // Conservazione automatica: al termine di un backup riuscito elimina i set Backup_* più vecchi
    // di questo profilo secondo il criterio scelto (Giorni, Numero di backup, Spazio residuo).
    internal static class RetentionService
    {
        private static readonly Regex SetTime = new Regex(@"_(\d{8}_\d{4}(\d{2})?)(_\d+)?(\.emmebackup)?$", RegexOptions.IgnoreCase);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDiskFreeSpaceEx(string directoryName, out ulong freeBytesAvailable, out ulong totalBytes, out ulong totalFreeBytes);

        public static void Apply(AppConfig config, Action<string, bool> log)
        {
            try
            {
                if (config == null || !config.RetentionEnabled || config.Mirror || (config.EncryptionEnabled && config.EncryptIndividualFiles)) return;
                if (string.IsNullOrWhiteSpace(config.Destination) || CloudSupport.IsCloudPath(config.Destination) || !LongPathSupport.DirectoryExists(config.Destination)) return;

                DirectoryInfo root = new DirectoryInfo(config.Destination);
                List<FileSystemInfo> sets = root.GetDirectories("Backup_*").Cast<FileSystemInfo>()
                    .Concat(root.GetFiles("Backup_*.emmebackup"))
                    .Where(item => BackupNaming.BelongsToFamily(item, config))
                    .OrderBy(SetTimeUtc)
                    .ToList();
                // La copia storica più recente non viene mai eliminata automaticamente.
                List<FileSystemInfo> candidates = sets.Take(Math.Max(0, sets.Count - 1)).ToList();
                int value = Math.Max(1, config.RetentionValue);
                log("CONSERVAZIONE: " + sets.Count + " set Backup_* di questo profilo, criterio " + config.RetentionCriterion + " = " + value + ".", false);

                if (string.Equals(config.RetentionCriterion, "Count", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (FileSystemInfo item in sets.Take(Math.Max(0, sets.Count - value))) Delete(item, log);
                }
                else if (string.Equals(config.RetentionCriterion, "FreeSpace", StringComparison.OrdinalIgnoreCase))
                {
                    long required = value * 1024L * 1024L * 1024L;
                    foreach (FileSystemInfo item in candidates)
                    {
                        if (FreeBytes(config.Destination) >= required) break;
                        Delete(item, log);
                    }
                }
                else
                {
                    DateTime limit = DateTime.UtcNow.AddDays(-value);
                    foreach (FileSystemInfo item in candidates.Where(x => SetTimeUtc(x) < limit)) Delete(item, log);
                }
            }
            catch (Exception ex)
            {
                log("ERRORE CONSERVAZIONE: " + ex.Message, false);
            }
        }

        private static DateTime SetTimeUtc(FileSystemInfo item)
        {
            Match match = SetTime.Match(item.Name);
            DateTime when;
            string format = match.Success && match.Groups[2].Success ? "yyyyMMdd_HHmmss" : "yyyyMMdd_HHmm";
            if (match.Success && DateTime.TryParseExact(match.Groups[1].Value, format, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out when))
                return when.ToUniversalTime();
            return item.LastWriteTimeUtc;
        }

        private static void Delete(FileSystemInfo item, Action<string, bool> log)
        {
            try
            {
                if (item is DirectoryInfo) LongPathSupport.DeleteDirectoryRecursive(item.FullName);
                else LongPathSupport.DeleteFile(item.FullName);
                BackupNaming.DeleteFamilyMarker(item);
                log("CONSERVAZIONE: eliminato il set " + item.FullName, false);
            }
            catch (Exception ex)
            {
                log("ERRORE CONSERVAZIONE: impossibile eliminare " + item.FullName + " - " + ex.Message, false);
            }
        }

        private static long FreeBytes(string destination)
        {
            if (Path.DirectorySeparatorChar != '\\') return new DriveInfo(destination).AvailableFreeSpace;
            ulong available, total, free;
            if (!GetDiskFreeSpaceEx(destination, out available, out total, out free))
                throw new IOException(Localization.L("Impossibile determinare lo spazio libero della destinazione. Errore Windows ") + Marshal.GetLastWin32Error());
            return (long)available;
        }
    }
}
