/*
 * Holds the settings of a backup profile as public properties and reads and writes them as XML
 * under a machine-wide data folder. Load and Save work on config.xml, the active settings, while
 * SaveNamed, LoadNamed, ListProfiles, LoadById and DeleteNamed handle named copies kept in a
 * profiles subfolder. After deserializing, the loaders replace blank, null or non-positive values
 * with defaults. When the XML carries no profile ID, the loaders create one and write it back at
 * once, so later loads see the same ID. Every write goes through a temporary file that replaces
 * the target only after serialization has finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WelleVik
{
    /// <summary>
    /// XmlSerializer needs the public parameterless constructor and public read/write properties,
    /// so every property declared here is written to and read from the XML files.
    /// </summary>
    [Serializable]
    public sealed class AppConfig
    {
        public string ProfileName { get; set; }
        /// <summary>
        /// Thirty-two hex digits from Guid format "N". LoadById compares it ignoring case.
        /// </summary>
        public string ProfileId { get; set; }
        /// <summary>
        /// Older list of plain paths. When SourceItems is empty, Load turns each of these paths
        /// into a BackupSource.
        /// </summary>
        public List<string> Sources { get; set; }
        public List<BackupSource> SourceItems { get; set; }
        public string Destination { get; set; }
        public string SourceUsername { get; set; }
        public string SourcePasswordProtected { get; set; }
        public string DestinationUsername { get; set; }
        public string DestinationPasswordProtected { get; set; }
        public bool Mirror { get; set; }
        public bool VssFallback { get; set; }
        public bool Compressed { get; set; }
        public bool ProprietaryArchive { get; set; }
        public bool FullLog { get; set; }
        public bool DisconnectNetworkOnExit { get; set; }
        public string PerformanceProfile { get; set; }
        /// <summary>
        /// This and the two concurrency values below get the PerformanceDefaults values again
        /// whenever a loaded file holds zero or a negative number.
        /// </summary>
        public int DiskCopyConcurrency { get; set; }
        public int CloudTransferConcurrency { get; set; }
        public int CloudCheckConcurrency { get; set; }
        public bool SkipUnchangedFiles { get; set; }
        public bool MaintainCatalog { get; set; }
        public string VerificationMode { get; set; }
        public string CompressionMode { get; set; }
        public bool EncryptionEnabled { get; set; }
        public bool EncryptIndividualFiles { get; set; }
        public string EncryptionPasswordProtected { get; set; }
        public string RclonePath { get; set; }
        public bool SynologyAcceptUntrustedCertificate { get; set; }
        public string SynologyServerAddress { get; set; }
        public string SynologyConnectionMode { get; set; }
        public string SynologyProtocol { get; set; }
        public int SynologyPort { get; set; }
        public string SynologyUsername { get; set; }
        public string SynologyPasswordProtected { get; set; }
        public List<string> VerifiedCloudRemotes { get; set; }
        /// <summary>
        /// Stored as a round-trip "o" string, not as a DateTime. The loaders set it to the current
        /// UTC time only when it is blank.
        /// </summary>
        public string TrialStartedUtc { get; set; }

        public bool MailEnabled { get; set; }
        public string MailSendCondition { get; set; }
        public bool MailUseFullLog { get; set; }
        public bool MailLogAsAttachment { get; set; }
        public string MailSubject { get; set; }
        public string MailRecipient { get; set; }
        /// <summary>
        /// MailRecipient1 to MailRecipient3 are filled by NormalizeMailRecipients from the single
        /// MailRecipient string when MailRecipient1 is blank.
        /// </summary>
        public string MailRecipient1 { get; set; }
        public string MailRecipient2 { get; set; }
        public string MailRecipient3 { get; set; }
        public string MailSenderName { get; set; }
        public string MailSenderAddress { get; set; }
        public bool MailUseGmailOAuth { get; set; }
        public string MailGoogleRefreshTokenProtected { get; set; }
        public string MailSmtpServer { get; set; }
        public int MailSmtpPort { get; set; }
        public bool MailUseSsl { get; set; }
        public string MailUsername { get; set; }
        public string MailPasswordProtected { get; set; }

        public bool ScheduleEnabled { get; set; }
        public string ScheduleProfileName { get; set; }
        public string ScheduleFrequency { get; set; }
        public string ScheduleTimes { get; set; }
        public string ScheduleDays { get; set; }
        public string ScheduleOnceDateTime { get; set; }
        /// <summary>
        /// Nothing in this class sets the last-run fields. The loaders only turn null into an empty
        /// string.
        /// </summary>
        public string LastRunUtc { get; set; }
        public string LastRunResult { get; set; }

        public bool RetentionEnabled { get; set; }
        public string RetentionCriterion { get; set; }
        /// <summary>
        /// After any load this is at least 1.
        /// </summary>
        public int RetentionValue { get; set; }

        /// <summary>
        /// XmlSerializer runs this constructor before it copies values from the XML. Any element
        /// missing from a file therefore keeps the value set here, including a brand-new ProfileId
        /// and a TrialStartedUtc of the current moment. That is why the loaders check the raw XML
        /// for ProfileId instead of trusting the deserialized value.
        /// </summary>
        public AppConfig()
        {
            ProfileName = "Predefinita";
            ProfileId = Guid.NewGuid().ToString("N");
            Sources = new List<string>();
            SourceItems = new List<BackupSource>();
            Destination = string.Empty;
            SourceUsername = string.Empty;
            SourcePasswordProtected = string.Empty;
            DestinationUsername = string.Empty;
            DestinationPasswordProtected = string.Empty;
            FullLog = true;
            DisconnectNetworkOnExit = true;
            PerformanceProfile = "Balanced";
            DiskCopyConcurrency = PerformanceDefaults.DiskCopyConcurrency;
            CloudTransferConcurrency = PerformanceDefaults.CloudTransferConcurrency;
            CloudCheckConcurrency = PerformanceDefaults.CloudCheckConcurrency;
            SkipUnchangedFiles = true;
            MaintainCatalog = true;
            VerificationMode = "Rapida";
            CompressionMode = "Bilanciata";
            EncryptIndividualFiles = false;
            EncryptionPasswordProtected = string.Empty;
            RclonePath = string.Empty;
            SynologyAcceptUntrustedCertificate = false;
            SynologyServerAddress = "192.168.1.2";
            SynologyConnectionMode = "Local";
            SynologyProtocol = "HTTPS";
            SynologyPort = 5006;
            SynologyUsername = string.Empty;
            SynologyPasswordProtected = string.Empty;
            VerifiedCloudRemotes = new List<string>();
            TrialStartedUtc = DateTime.UtcNow.ToString("o");

            MailEnabled = false;
            MailSendCondition = "Always";
            MailUseFullLog = false;
            MailLogAsAttachment = false;
            MailSubject = "Esito backup ZalnoNia";
            MailRecipient = string.Empty;
            MailRecipient1 = string.Empty;
            MailRecipient2 = string.Empty;
            MailRecipient3 = string.Empty;
            MailSenderName = "WelleVik";
            MailSenderAddress = string.Empty;
            MailUseGmailOAuth = false;
            MailGoogleRefreshTokenProtected = string.Empty;
            MailSmtpServer = string.Empty;
            MailSmtpPort = 587;
            MailUseSsl = true;
            MailUsername = string.Empty;
            MailPasswordProtected = string.Empty;

            ScheduleEnabled = false;
            ScheduleProfileName = "Predefinita";
            ScheduleFrequency = "Daily";
            ScheduleTimes = "08:00";
            ScheduleDays = "MON,TUE,WED,THU,FRI,SAT,SUN";
            // Local time one day ahead in "o" format, so the string keeps the local offset.
            ScheduleOnceDateTime = DateTime.Now.AddDays(1).ToString("o");
            LastRunUtc = string.Empty;
            LastRunResult = string.Empty;
            RetentionEnabled = false;
            RetentionCriterion = "Days";
            RetentionValue = 1;
        }

        /// <summary>
        /// Uses the machine-wide common application data folder, so every user account shares the
        /// same files. The folder is not created here; SaveToPath creates it.
        /// </summary>
        public static string DataFolder
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZalnoNia", "Backup");
            }
        }

        public static string ConfigPath
        {
            get { return Path.Combine(DataFolder, "config.xml"); }
        }

        public static string ProfilesFolder
        {
            get { return Path.Combine(DataFolder, "Configurazioni"); }
        }

        /// <summary>
        /// Save writes the profile name into this file, and nothing in this class reads it back.
        /// </summary>
        public static string ActiveProfilePath
        {
            get { return Path.Combine(DataFolder, "active_profile.txt"); }
        }

        public static string LogFolder
        {
            get { return Path.Combine(DataFolder, "Logs"); }
        }

        /// <summary>
        /// Never throws. A missing file gives defaults, and any parse or deserialization error
        /// copies config.xml to config.xml.bak and also gives defaults. After loading, blank or
        /// non-positive settings are repaired, and the file is rewritten only when the profile ID
        /// had to be created.
        /// </summary>
        public static AppConfig Load()
        {
            try
            {
                if (!File.Exists(ConfigPath)) return new AppConfig();
                string xml = File.ReadAllText(ConfigPath);
                // The XML is parsed once by XDocument only to see whether a ProfileId element
                // exists. Without this check, the constructor's fresh Guid would look like a
                // stored ID and would change on every load.
                bool hasProfileId = XDocument.Parse(xml).Root.Element("ProfileId") != null;
                AppConfig loaded;
                using (StringReader reader = new StringReader(xml))
                {
                    loaded = (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(reader);
                }
                if (string.IsNullOrWhiteSpace(loaded.ProfileName)) loaded.ProfileName = "Predefinita";
                // ProfileName cannot be blank after the line above, so the identity check depends
                // only on the ID.
                bool profileIdentityChanged = !hasProfileId || string.IsNullOrWhiteSpace(loaded.ProfileId);
                if (profileIdentityChanged) loaded.ProfileId = Guid.NewGuid().ToString("N");
                if (string.IsNullOrWhiteSpace(loaded.TrialStartedUtc)) loaded.TrialStartedUtc = DateTime.UtcNow.ToString("o");
                if (loaded.VerifiedCloudRemotes == null) loaded.VerifiedCloudRemotes = new List<string>();
                if (string.IsNullOrWhiteSpace(loaded.SynologyServerAddress)) loaded.SynologyServerAddress = "192.168.1.2";
                if (string.IsNullOrWhiteSpace(loaded.SynologyConnectionMode)) loaded.SynologyConnectionMode = "Local";
                if (string.IsNullOrWhiteSpace(loaded.SynologyProtocol)) loaded.SynologyProtocol = "HTTPS";
                // Example: a protocol of "http" with port 0 gives 5005, and any other protocol,
                // including the HTTPS default, gives 5006.
                if (loaded.SynologyPort <= 0)
                {
                    loaded.SynologyPort = string.Equals(loaded.SynologyProtocol, "HTTP", StringComparison.OrdinalIgnoreCase) ? 5005 : 5006;
                }
                if (loaded.SynologyUsername == null) loaded.SynologyUsername = string.Empty;
                if (loaded.SynologyPasswordProtected == null) loaded.SynologyPasswordProtected = string.Empty;
                if (loaded.SourceItems == null) loaded.SourceItems = new List<BackupSource>();
                // Moves the old Sources list to SourceItems only when SourceItems is empty. Paths
                // starting with two backslashes (UNC shares) take the shared SourceUsername and
                // SourcePasswordProtected, and local paths get empty credentials. Sources itself
                // is left unchanged.
                if (loaded.SourceItems.Count == 0 && loaded.Sources != null)
                {
                    foreach (string path in loaded.Sources)
                    {
                        loaded.SourceItems.Add(new BackupSource
                        {
                            Path = path,
                            Username = path != null && path.StartsWith(@"\\")
                                ? (loaded.SourceUsername ?? string.Empty)
                                : string.Empty,
                            PasswordProtected = path != null && path.StartsWith(@"\\")
                                ? (loaded.SourcePasswordProtected ?? string.Empty)
                                : string.Empty
                        });
                    }
                }
                if (string.IsNullOrWhiteSpace(loaded.PerformanceProfile)) loaded.PerformanceProfile = "Balanced";
                if (loaded.DiskCopyConcurrency <= 0) loaded.DiskCopyConcurrency = PerformanceDefaults.DiskCopyConcurrency;
                if (loaded.CloudTransferConcurrency <= 0) loaded.CloudTransferConcurrency = PerformanceDefaults.CloudTransferConcurrency;
                if (loaded.CloudCheckConcurrency <= 0) loaded.CloudCheckConcurrency = PerformanceDefaults.CloudCheckConcurrency;
                if (string.IsNullOrWhiteSpace(loaded.VerificationMode)) loaded.VerificationMode = "Rapida";
                if (string.IsNullOrWhiteSpace(loaded.CompressionMode)) loaded.CompressionMode = "Bilanciata";
                // Compressed is cleared on every load, so a stored true never survives into a
                // loaded object.
                loaded.Compressed = false;
                if (string.IsNullOrWhiteSpace(loaded.MailSendCondition)) loaded.MailSendCondition = "Always";
                if (loaded.MailSmtpPort <= 0) loaded.MailSmtpPort = 587;
                NormalizeMailRecipients(loaded);
                // Here ProfileName is already non-blank, so a blank schedule profile name always
                // takes the profile's own name.
                if (string.IsNullOrWhiteSpace(loaded.ScheduleProfileName)) loaded.ScheduleProfileName = string.IsNullOrWhiteSpace(loaded.ProfileName) ? "Predefinita" : loaded.ProfileName;
                if (string.IsNullOrWhiteSpace(loaded.ScheduleFrequency)) loaded.ScheduleFrequency = "Daily";
                if (string.IsNullOrWhiteSpace(loaded.ScheduleTimes)) loaded.ScheduleTimes = "08:00";
                if (string.IsNullOrWhiteSpace(loaded.ScheduleDays)) loaded.ScheduleDays = "MON,TUE,WED,THU,FRI,SAT,SUN";
                if (string.IsNullOrWhiteSpace(loaded.ScheduleOnceDateTime)) loaded.ScheduleOnceDateTime = DateTime.Now.AddDays(1).ToString("o");
                if (loaded.LastRunUtc == null) loaded.LastRunUtc = string.Empty;
                if (loaded.LastRunResult == null) loaded.LastRunResult = string.Empty;
                if (string.IsNullOrWhiteSpace(loaded.RetentionCriterion)) loaded.RetentionCriterion = "Days";
                if (loaded.RetentionValue <= 0) loaded.RetentionValue = 1;
                // Writes back the newly created ID so that LoadById and later loads see the same
                // value. Errors here are swallowed, so if the write fails a different ID is
                // created on the next load.
                if (profileIdentityChanged)
                {
                    try { loaded.SaveToPath(ConfigPath); } catch { }
                }
                return loaded;
            }
            catch
            {
                // Le impostazioni illeggibili restano in config.xml.bak: il prossimo salvataggio riscrive config.xml.
                try { File.Copy(ConfigPath, ConfigPath + ".bak", true); } catch { }
                return new AppConfig();
            }
        }

        /// <summary>
        /// Errors writing config.xml propagate. Errors writing the active profile name file are
        /// ignored, so that file can lag behind config.xml.
        /// </summary>
        public void Save()
        {
            SaveToPath(ConfigPath);
            try
            {
                File.WriteAllText(ActiveProfilePath, ProfileName ?? "Predefinita");
            }
            catch
            {
            }
        }

        /// <summary>
        /// ProfileName is set before both writes, so the named file, config.xml and the active
        /// profile file all hold the same normalized name. The named profile thereby also becomes
        /// the active configuration. A blank name throws ArgumentException before anything is
        /// written.
        /// </summary>
        public void SaveNamed(string profileName)
        {
            string normalized = NormalizeProfileName(profileName);
            ProfileName = normalized;
            Directory.CreateDirectory(ProfilesFolder);
            SaveToPath(GetProfilePath(normalized));
            Save();
        }

        /// <summary>
        /// Throws ArgumentException for a blank name, and FileNotFoundException when no file
        /// matches the sanitized name. Errors while parsing propagate, unlike in Load. The ID check
        /// mirrors Load, but the repairs come from NormalizeLoaded, which leaves the server
        /// connection fields and the contents of SourceItems as read.
        /// </summary>
        public static AppConfig LoadNamed(string profileName)
        {
            string normalized = NormalizeProfileName(profileName);
            string path = GetProfilePath(normalized);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(Localization.L("Configurazione non trovata: ") + normalized, path);
            }
            string xml = File.ReadAllText(path);
            bool hasProfileId = XDocument.Parse(xml).Root.Element("ProfileId") != null;
            AppConfig loaded;
            using (StringReader reader = new StringReader(xml))
            {
                loaded = (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(reader);
            }
            if (string.IsNullOrWhiteSpace(loaded.ProfileName)) loaded.ProfileName = normalized;
            bool profileIdentityChanged = !hasProfileId || string.IsNullOrWhiteSpace(loaded.ProfileId);
            if (profileIdentityChanged) loaded.ProfileId = Guid.NewGuid().ToString("N");
            NormalizeLoaded(loaded);
            if (profileIdentityChanged)
            {
                try { loaded.SaveToPath(path); } catch { }
            }
            return loaded;
        }

        /// <summary>
        /// Returns display names from the stored ProfileName, trimmed, or from the file name when
        /// that is blank. Files that fail to deserialize are skipped silently. With no profiles
        /// folder the result is an empty list.
        /// </summary>
        public static List<string> ListProfiles()
        {
            List<string> profiles = new List<string>();
            try
            {
                if (!Directory.Exists(ProfilesFolder)) return profiles;
                foreach (string file in Directory.GetFiles(ProfilesFolder, "*.xml"))
                {
                    try
                    {
                        using (FileStream stream = File.OpenRead(file))
                        {
                            AppConfig loaded = (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(stream);
                            string name = string.IsNullOrWhiteSpace(loaded.ProfileName)
                                ? Path.GetFileNameWithoutExtension(file)
                                : loaded.ProfileName.Trim();
                            // Names that differ only in letter case count as the same profile, and
                            // only the first file found is kept.
                            if (!profiles.Exists(delegate(string x) { return string.Equals(x, name, StringComparison.OrdinalIgnoreCase); }))
                                profiles.Add(name);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            // The sort ignores case and follows the current culture, so the order can differ
            // between machines with different cultures.
            profiles.Sort(StringComparer.CurrentCultureIgnoreCase);
            return profiles;
        }

        /// <summary>
        /// Returns false for a blank name and for any exception, so callers never see an error from
        /// this check.
        /// </summary>
        public static bool ProfileExists(string profileName)
        {
            if (string.IsNullOrWhiteSpace(profileName)) return false;
            try
            {
                return File.Exists(GetProfilePath(NormalizeProfileName(profileName)));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null for a blank ID or when nothing matches. The active config.xml is checked
        /// first; Load may rewrite that file if it lacks an ID. When Load fails it returns defaults
        /// with a fresh ID, which cannot match, and the search moves on to the profiles folder.
        /// </summary>
        public static AppConfig LoadById(string profileId)
        {
            if (string.IsNullOrWhiteSpace(profileId)) return null;
            try
            {
                AppConfig active = Load();
                if (string.Equals(active.ProfileId, profileId, StringComparison.OrdinalIgnoreCase)) return active;
            }
            catch
            {
            }
            try
            {
                if (!Directory.Exists(ProfilesFolder)) return null;
                foreach (string file in Directory.GetFiles(ProfilesFolder, "*.xml"))
                {
                    try
                    {
                        string name;
                        using (FileStream stream = File.OpenRead(file))
                        {
                            AppConfig loaded = (AppConfig)new XmlSerializer(typeof(AppConfig)).Deserialize(stream);
                            // continue skips to the next file, and the using block still disposes
                            // the stream.
                            if (!string.Equals(loaded.ProfileId, profileId, StringComparison.OrdinalIgnoreCase)) continue;
                            name = string.IsNullOrWhiteSpace(loaded.ProfileName)
                                ? Path.GetFileNameWithoutExtension(file)
                                : loaded.ProfileName.Trim();
                        }
                        // Reloads through LoadNamed so the matched profile gets the same
                        // normalization and ID handling as a direct named load. If that throws,
                        // the next file is tried.
                        return LoadNamed(name);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Only the named file is removed. config.xml and the active profile file are left
        /// unchanged, and a blank name throws ArgumentException.
        /// </summary>
        public static void DeleteNamed(string profileName)
        {
            string path = GetProfilePath(NormalizeProfileName(profileName));
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Creates the data and log folders on each save, as well as the target's own folder.
        /// </summary>
        private void SaveToPath(string path)
        {
            Directory.CreateDirectory(DataFolder);
            Directory.CreateDirectory(LogFolder);
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // Serializing into path plus ".tmp" first means an exception during serialization
            // leaves the existing target untouched. Only after the stream closes is the old file
            // deleted and the temporary file renamed into its place.
            string temporary = path + ".tmp";
            using (FileStream stream = File.Create(temporary))
            {
                new XmlSerializer(typeof(AppConfig)).Serialize(stream, this);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
        }

        /// <summary>
        /// Example: "A/B. " becomes "A_B. ", then "A_B." after Trim, then "A_B" after TrimEnd,
        /// giving "A_B.xml". Because of the replacement, "A/B" and "A_B" map to the same file. A
        /// name made only of dots and spaces becomes "Configurazione".
        /// </summary>
        private static string GetProfilePath(string profileName)
        {
            string safe = profileName;
            foreach (char invalid in Path.GetInvalidFileNameChars()) safe = safe.Replace(invalid, '_');
            safe = safe.Trim().TrimEnd('.');
            if (safe.Length == 0) safe = "Configurazione";
            if (safe.Length > 80) safe = safe.Substring(0, 80);
            return Path.Combine(ProfilesFolder, safe + ".xml");
        }

        /// <summary>
        /// Truncation to 80 characters happens before the final Trim, so a cut that ends in spaces
        /// still yields a trimmed name. Null and whitespace-only input throw ArgumentException.
        /// </summary>
        private static string NormalizeProfileName(string profileName)
        {
            string normalized = (profileName ?? string.Empty).Trim();
            if (normalized.Length == 0)
                throw new ArgumentException(Localization.L("Assegnare un nome alla configurazione."));
            if (normalized.Length > 80) normalized = normalized.Substring(0, 80).Trim();
            return normalized;
        }

        /// <summary>
        /// Null input is ignored. Unlike the inline repairs in Load, this also turns a null Sources
        /// list into an empty one.
        /// </summary>
        private static void NormalizeLoaded(AppConfig loaded)
        {
            if (loaded == null) return;
            if (string.IsNullOrWhiteSpace(loaded.TrialStartedUtc)) loaded.TrialStartedUtc = DateTime.UtcNow.ToString("o");
            if (loaded.VerifiedCloudRemotes == null) loaded.VerifiedCloudRemotes = new List<string>();
            if (loaded.SourceItems == null) loaded.SourceItems = new List<BackupSource>();
            if (loaded.Sources == null) loaded.Sources = new List<string>();
            if (string.IsNullOrWhiteSpace(loaded.PerformanceProfile)) loaded.PerformanceProfile = "Balanced";
            if (loaded.DiskCopyConcurrency <= 0) loaded.DiskCopyConcurrency = PerformanceDefaults.DiskCopyConcurrency;
            if (loaded.CloudTransferConcurrency <= 0) loaded.CloudTransferConcurrency = PerformanceDefaults.CloudTransferConcurrency;
            if (loaded.CloudCheckConcurrency <= 0) loaded.CloudCheckConcurrency = PerformanceDefaults.CloudCheckConcurrency;
            if (string.IsNullOrWhiteSpace(loaded.VerificationMode)) loaded.VerificationMode = "Rapida";
            if (string.IsNullOrWhiteSpace(loaded.CompressionMode)) loaded.CompressionMode = "Bilanciata";
            loaded.Compressed = false;
            if (string.IsNullOrWhiteSpace(loaded.MailSendCondition)) loaded.MailSendCondition = "Always";
            if (loaded.MailSmtpPort <= 0) loaded.MailSmtpPort = 587;
            NormalizeMailRecipients(loaded);
            if (string.IsNullOrWhiteSpace(loaded.ScheduleProfileName)) loaded.ScheduleProfileName = string.IsNullOrWhiteSpace(loaded.ProfileName) ? "Predefinita" : loaded.ProfileName;
            if (string.IsNullOrWhiteSpace(loaded.ScheduleFrequency)) loaded.ScheduleFrequency = "Daily";
            if (string.IsNullOrWhiteSpace(loaded.ScheduleTimes)) loaded.ScheduleTimes = "08:00";
            if (string.IsNullOrWhiteSpace(loaded.ScheduleDays)) loaded.ScheduleDays = "MON,TUE,WED,THU,FRI,SAT,SUN";
            if (string.IsNullOrWhiteSpace(loaded.ScheduleOnceDateTime)) loaded.ScheduleOnceDateTime = DateTime.Now.AddDays(1).ToString("o");
            if (loaded.LastRunUtc == null) loaded.LastRunUtc = string.Empty;
            if (loaded.LastRunResult == null) loaded.LastRunResult = string.Empty;
            if (string.IsNullOrWhiteSpace(loaded.RetentionCriterion)) loaded.RetentionCriterion = "Days";
            if (loaded.RetentionValue <= 0) loaded.RetentionValue = 1;
        }

        /// <summary>
        /// The single MailRecipient string is split only when MailRecipient1 is blank, so
        /// recipients already split are never overwritten. Example: "alpha;beta,,gamma,delta"
        /// splits into four parts, the empty part being dropped, giving alpha, beta and gamma,
        /// while delta is discarded. A part made only of spaces survives the split and becomes an
        /// empty string after Trim.
        /// </summary>
        private static void NormalizeMailRecipients(AppConfig loaded)
        {
            if (loaded == null) return;
            if (string.IsNullOrWhiteSpace(loaded.MailRecipient1) && !string.IsNullOrWhiteSpace(loaded.MailRecipient))
            {
                string[] parts = loaded.MailRecipient.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length > 0) loaded.MailRecipient1 = parts[0].Trim();
                if (parts.Length > 1) loaded.MailRecipient2 = parts[1].Trim();
                if (parts.Length > 2) loaded.MailRecipient3 = parts[2].Trim();
            }
            // The three recipient fields and the refresh token end up non-null in every case,
            // including when no split happened.
            if (loaded.MailRecipient1 == null) loaded.MailRecipient1 = string.Empty;
            if (loaded.MailRecipient2 == null) loaded.MailRecipient2 = string.Empty;
            if (loaded.MailRecipient3 == null) loaded.MailRecipient3 = string.Empty;
            if (loaded.MailGoogleRefreshTokenProtected == null) loaded.MailGoogleRefreshTokenProtected = string.Empty;
        }
    }
}
