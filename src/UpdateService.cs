/*
 * Checks for a newer release by downloading a plain-text key=value manifest, reading its VERSION
 * and URL entries, and comparing the published version with the built-in product version. Check is
 * the single entry point. It fills its result with failure defaults first, so any exception leaves
 * the current version, the fallback page and an error category in place instead of propagating.
 * DownloadText performs the HTTP GET with a short timeout and no caching. NormalizeVersion strips
 * a leading v and pads both version strings so Version.TryParse accepts them.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

namespace WelleVik
{
    internal static class UpdateService
    {
        /// <summary>
        /// When the environment variable is set, it overrides the built-in manifest address; an
        /// empty value is used as is, because only null falls back.
        /// </summary>
        public static string ManifestUrl => Environment.GetEnvironmentVariable("WELLEVIK_UPDATE_MANIFEST_URL") ?? "https://www.vendor.example/software/latest-version.txt";
        public const string FallbackDownloadPageUrl = "https://www.vendor.example/";

        public static UpdateCheckResult Check()
        {
            // The defaults describe a failed check, so each catch branch only has to set the error
            // fields before returning.
            UpdateCheckResult result = new UpdateCheckResult();
            result.Success = false;
            result.UpdateAvailable = false;
            result.LatestVersion = VersionInfo.ProductVersion;
            result.DownloadPageUrl = FallbackDownloadPageUrl;
            result.Error = string.Empty;
            result.FailureKind = string.Empty;

            try
            {
                // The 6000 ms value applies to both the connection timeout and the stream read
                // timeout.
                string manifest = DownloadText(ManifestUrl, 6000);
                string latestVersion = string.Empty;
                string downloadUrl = string.Empty;

                using (StringReader reader = new StringReader(manifest ?? string.Empty))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Trim();
                        // Blank lines and lines starting with # are treated as comments.
                        if (line.Length == 0 || line.StartsWith("#"))
                        {
                            continue;
                        }

                        int separator = line.IndexOf('=');
                        // A line with no '=' or with '=' as its first character has no key and is
                        // skipped.
                        if (separator <= 0)
                        {
                            continue;
                        }

                        string key = line.Substring(0, separator).Trim();
                        string value = line.Substring(separator + 1).Trim();
                        // Keys match case-insensitively; if a key repeats, its last occurrence
                        // wins.
                        if (string.Equals(key, "VERSION", StringComparison.OrdinalIgnoreCase))
                        {
                            latestVersion = value;
                        }
                        else if (string.Equals(key, "URL", StringComparison.OrdinalIgnoreCase))
                        {
                            downloadUrl = value;
                        }
                    }
                }

                Version local;
                // A failed parse throws InvalidDataException, which is reported as MANIFEST; a
                // manifest without VERSION leaves an empty string that normalizes to ".0.0" and
                // fails here.
                if (!Version.TryParse(NormalizeVersion(VersionInfo.ProductVersion), out local))
                {
                    throw new InvalidDataException(Localization.L("Versione locale non valida."));
                }

                Version remote;
                if (!Version.TryParse(NormalizeVersion(latestVersion), out remote))
                {
                    throw new InvalidDataException(Localization.L("Versione pubblicata non valida."));
                }

                result.Success = true;
                result.LatestVersion = latestVersion;
                // A missing or blank URL entry keeps the fallback download page.
                result.DownloadPageUrl = string.IsNullOrWhiteSpace(downloadUrl) ? FallbackDownloadPageUrl : downloadUrl;
                // Version compares each component numerically, so 2.100 counts as newer than 2.91
                // even though it sorts lower as text.
                result.UpdateAvailable = remote > local;
                return result;
            }
            catch (WebException ex)
            {
                result.Error = ex.Message;
                // Name-resolution, connect and timeout failures become CONNECTION, HTTP error
                // responses become SERVER, and any other status becomes NETWORK.
                switch (ex.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.Timeout:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                        result.FailureKind = "CONNECTION";
                        break;
                    case WebExceptionStatus.ProtocolError:
                        result.FailureKind = "SERVER";
                        break;
                    default:
                        result.FailureKind = "NETWORK";
                        break;
                }
                return result;
            }
            catch (InvalidDataException ex)
            {
                result.Error = ex.Message;
                result.FailureKind = "MANIFEST";
                return result;
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
                result.FailureKind = "UNKNOWN";
                return result;
            }
        }

        /// <summary>
        /// Strips one leading v and pads to three components by counting dots, because
        /// Version.TryParse rejects a lone number: "v2" becomes "2.0.0" and "2.91" becomes
        /// "2.91.0", while strings with two or more dots are returned unchanged.
        /// </summary>
        private static string NormalizeVersion(string value)
        {
            string version = (value ?? string.Empty).Trim();
            if (version.StartsWith("v", StringComparison.OrdinalIgnoreCase))
            {
                version = version.Substring(1);
            }

            int dots = 0;
            for (int index = 0; index < version.Length; index++)
            {
                if (version[index] == '.')
                {
                    dots++;
                }
            }

            if (dots == 0)
            {
                version += ".0.0";
            }
            else if (dots == 1)
            {
                version += ".0";
            }

            return version;
        }

        private static string DownloadText(string url, int timeoutMilliseconds)
        {
            try
            {
                // This adds TLS 1.2 to the process-wide protocol set without removing protocols
                // that are already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
                // Continue with the platform default when Tls12 is unavailable.
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = timeoutMilliseconds;
            request.ReadWriteTimeout = timeoutMilliseconds;
            request.UserAgent = "WelleVik/" + VersionInfo.ProductVersion;
            // NoCacheNoStore makes each check fetch the manifest from the server rather than from
            // a local cache.
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);

            // GetResponse throws WebException for non-success HTTP statuses, which Check
            // classifies.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
