/*
 * Holds one backup source entry for XML serialization: its path, username, protected password text
 * and the status and time of its last test, all non-null from the start, with the status beginning
 * as "Da verificare".
 */
using System;
using System.Xml.Serialization;

namespace WelleVik
{
    [Serializable]
    public sealed class BackupSource
    {
        public string Path { get; set; }
        public string Username { get; set; }
        public string PasswordProtected { get; set; }
        public string LastTestStatus { get; set; }
        public string LastTestUtc { get; set; }

        public BackupSource()
        {
            Path = string.Empty;
            Username = string.Empty;
            PasswordProtected = string.Empty;
            LastTestStatus = "Da verificare";
            LastTestUtc = string.Empty;
        }

        /// <summary>
        /// Not serialized. The cloud check comes before the UNC prefix check, and anything else,
        /// including an empty path, counts as local.
        /// </summary>
        [XmlIgnore]
        public string TypeLabel
        {
            get
            {
                if (CloudSupport.IsCloudPath(Path))
                    return Localization.L("Cloud");
                if (!string.IsNullOrWhiteSpace(Path) && Path.StartsWith("\\\\"))
                    return Localization.L("Rete");
                return Localization.L("Locale");
            }
        }
    }
}
