/*
 * Plain property bag with two flags and four strings that a caller fills in to report an update
 * check.
 */
using System.IO.Compression;

namespace WelleVik
{
    internal sealed class UpdateCheckResult
    {
        public bool Success { get; set; }
        public bool UpdateAvailable { get; set; }
        public string LatestVersion { get; set; }
        public string DownloadPageUrl { get; set; }
        public string Error { get; set; }
        public string FailureKind { get; set; }
    }
}
