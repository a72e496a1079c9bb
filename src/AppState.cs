/*
 * Declares the shared product version string and enums for the interface language and
 * backup-profile actions.
 */
namespace WelleVik
{
    internal static class VersionInfo
    {
        public const string ProductVersion = "2.91";
    }

    internal enum AppLanguage
    {
        Italian,
        English,
        French,
        German,
        Chinese,
        Korean
    }

    internal enum BackupProfilesAction
    {
        None,
        Load,
        RunNow,
        NewProfile
    }
}
