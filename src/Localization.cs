/*
 * Translates Italian source strings into the interface language through a table keyed by the
 * Italian text, and stores the chosen language code in a file in the data folder. The static
 * initialisers run in order: the table is built, the saved language is loaded into _active, and
 * Current copies it. L reads _active, which SetLanguage does not change, so translations keep the
 * startup language while Current shows the new choice.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WelleVik
{
    internal static class Localization
    {
        public delegate void AddDelegate(Dictionary<string, string[]> t, string it, string en, string fr, string de, string zh, string ko);

        /// <summary>
        /// An AppLanguage's integer value is used as the position in Codes, NativeNames and each
        /// table row, so these orders must stay aligned.
        /// </summary>
        private static readonly string[] Codes = { "it", "en", "fr", "de", "zh", "ko" };
        private static readonly string[] NativeNames = { "Italiano", "English", "Français", "Deutsch", "中文", "한국어" };
        private static readonly Dictionary<string, string[]> Table = BuildTable();
        /// <summary>
        /// Declared before Current so that Current's initialiser copies the loaded value rather
        /// than the default.
        /// </summary>
        private static AppLanguage _active = LoadLanguage();

        public static AppLanguage Current { get; private set; } = _active;

        private static string LanguagePath
        {
            get { return Path.Combine(AppConfig.DataFolder, "language.txt"); }
        }

        private static Dictionary<string, string[]> BuildTable()
        {
            var t = new Dictionary<string, string[]>(StringComparer.Ordinal);
            LocalizationStrings.Populate(t, (table, it, en, fr, de, zh, ko) =>
            {
                // Rows are ordered it, en, fr, de, zh, ko; for a duplicate Italian key the first
                // registration wins.
                if (!table.ContainsKey(it)) table[it] = new[] { it, en, fr, de, zh, ko };
            });
            return t;
        }

        private static AppLanguage LoadLanguage()
        {
            try
            {
                // A missing file or any read error gives Italian.
                return File.Exists(LanguagePath) ? FromCode(File.ReadAllText(LanguagePath).Trim()) : AppLanguage.Italian;
            }
            catch
            {
                return AppLanguage.Italian;
            }
        }

        public static string L(string italian)
        {
            // Null, empty or Italian returns the input unchanged. An unknown key or an empty
            // translation cell falls back to the Italian text.
            if (string.IsNullOrEmpty(italian) || _active == AppLanguage.Italian) return italian;
            string[] row;
            if (Table.TryGetValue(italian, out row) && !string.IsNullOrEmpty(row[(int)_active])) return row[(int)_active];
            return italian;
        }

        public static IEnumerable<AppLanguage> All()
        {
            return (AppLanguage[])Enum.GetValues(typeof(AppLanguage));
        }

        // La lingua scelta viene memorizzata fuori dai profili e applicata al prossimo avvio.
        public static void SetLanguage(AppLanguage language)
        {
            Directory.CreateDirectory(AppConfig.DataFolder);
            File.WriteAllText(LanguagePath, ToCode(language));
            Current = language;
        }

        public static string ToCode(AppLanguage language)
        {
            return Codes[(int)language];
        }

        public static AppLanguage FromCode(string code)
        {
            // Matching ignores case and surrounding spaces, so " EN " finds index 1 (English);
            // unknown or null codes give Italian.
            int index = Array.IndexOf(Codes, (code ?? string.Empty).Trim().ToLowerInvariant());
            return index < 0 ? AppLanguage.Italian : (AppLanguage)index;
        }

        public static string NativeName(AppLanguage language)
        {
            return NativeNames[(int)language];
        }
    }
}
