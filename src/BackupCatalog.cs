/*
 * Keeps a map from normalized paths to family identifiers in backup_families.dat under
 * AppConfig.DataFolder. Each public call takes one lock and rereads the whole file. Register and
 * Remove then change the map and rewrite the file, so there is no in-memory cache. Each line holds
 * the Base64 of the UTF-8 path, a '|' and the id, and paths compare case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WelleVik
{
    internal static class BackupCatalog
    {
        /// <summary>
        /// Serializes the load, change and save steps within this process.
        /// </summary>
        static readonly object Sync = new object();

        static string CatalogPath
        {
            get { return Path.Combine(AppConfig.DataFolder, "backup_families.dat"); }
        }

        public static void Register(string path, string familyId)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(familyId)) return;
            lock (Sync)
            {
                Dictionary<string, string> map = Load();
                if (map == null) return;
                // A path that differs only in case or in a trailing separator overwrites the
                // earlier entry. The id is stored trimmed.
                map[Normalize(path)] = familyId.Trim();
                Save(map);
            }
        }

        public static bool TryGetFamily(string path, out string familyId)
        {
            familyId = string.Empty;
            if (string.IsNullOrWhiteSpace(path)) return false;
            lock (Sync)
            {
                Dictionary<string, string> map = Load();
                // On a miss, TryGetValue resets familyId to null. An unreadable catalog leaves it
                // as the empty string.
                return map != null && map.TryGetValue(Normalize(path), out familyId);
            }
        }

        public static void Remove(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            lock (Sync)
            {
                Dictionary<string, string> map = Load();
                // The file is rewritten only when an entry was actually removed.
                if (map != null && map.Remove(Normalize(path))) Save(map);
            }
        }

        static Dictionary<string, string> Load()
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (!File.Exists(CatalogPath)) return map;
                foreach (string line in File.ReadAllLines(CatalogPath, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    int sep = line.IndexOf('|');
                    // Needs text on both sides of the first '|'; lines such as "|x" or "abc|" are
                    // skipped. Base64 never contains '|', so the first one is always the
                    // separator.
                    if (sep <= 0 || sep >= line.Length - 1) continue;
                    try
                    {
                        string key = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(0, sep)));
                        string id = line.Substring(sep + 1).Trim();
                        // Lines that fail to decode are skipped by the inner catch. When a path
                        // appears twice, the later line wins.
                        if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(id))
                            map[key] = id;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Catalogo illeggibile o bloccato: null, perché un salvataggio non lo sovrascriva vuoto.
                return null;
            }
            return map;
        }

        static void Save(Dictionary<string, string> map)
        {
            try
            {
                Directory.CreateDirectory(AppConfig.DataFolder);
                string temp = CatalogPath + ".tmp";
                using (StreamWriter w = new StreamWriter(temp, false, new UTF8Encoding(false)))
                {
                    foreach (KeyValuePair<string, string> kvp in map)
                    {
                        // Base64 keeps a path containing '|' or a line break from breaking the
                        // one-entry-per-line format.
                        string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(kvp.Key));
                        w.WriteLine(encoded + "|" + kvp.Value);
                    }
                }
                // The old catalog is deleted first because File.Move fails when the target already
                // exists.
                if (File.Exists(CatalogPath)) File.Delete(CatalogPath);
                File.Move(temp, CatalogPath);
            }
            catch
            {
            }
        }

        static string Normalize(string path)
        {
            // Makes the path absolute and removes trailing separators, so "C:\Data\" and "c:\data"
            // give the same key. A path that GetFullPath rejects falls back to its trimmed raw
            // text.
            try { return Path.GetFullPath(path).TrimEnd('\\', '/'); }
            catch { return (path ?? string.Empty).Trim().TrimEnd('\\', '/'); }
        }
    }
}
