using System;
using System.Collections.Generic;
using System.Linq;

namespace WelleVik
{
    // TEMPORANEO: le funzioni sui percorsi cloud, da riunire nella classe CloudSupport di CloudSupport.cs.
    internal static partial class CloudSupport
    {
        public static readonly Dictionary<string, string> ProviderRemotes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Google Drive", "talrovel_google" },
            { "Dropbox", "talrovel_dropbox" },
            { "OneDrive", "talrovel_onedrive" },
            { "Synology Drive", "talrovel_synology" }
        };

        // Percorso cloud nella forma nativa di rclone: <remote>:<sotto/percorso>. Un nome di un solo carattere è un'unità (C:).
        public static bool IsCloudPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || path.StartsWith(@"\\") || path.StartsWith("/")) return false;
            int colon = path.IndexOf(':');
            return colon >= 2 && path.IndexOfAny(new[] { '\\', '/' }, 0, colon) < 0;
        }

        public static string BuildCloudPath(string remote, string subPath)
        {
            remote = (remote ?? string.Empty).Trim().TrimEnd(':');
            if (remote.Length < 2 || remote.IndexOfAny(new[] { ':', '/', '\\' }) >= 0) throw new InvalidOperationException(Localization.L("Remote cloud non valido."));
            string sub = (subPath ?? string.Empty).Replace('\\', '/').Trim().Trim('/');
            if (sub.Split('/').Any(part => part == ".." )) throw new InvalidOperationException(Localization.L("Percorso cloud non valido."));
            return remote + ":" + sub;
        }

        public static string CloudSubPath(string cloudPath)
        {
            if (string.IsNullOrEmpty(cloudPath)) return string.Empty;
            int colon = cloudPath.IndexOf(':');
            return colon < 0 ? string.Empty : cloudPath.Substring(colon + 1).Trim('/');
        }

        public static string CombineCloudPath(string cloudPath, string relative)
        {
            string rel = (relative ?? string.Empty).Replace('\\', '/').Trim('/');
            if (rel.Length == 0) return cloudPath;
            return cloudPath.EndsWith(":") || cloudPath.EndsWith("/") ? cloudPath + rel : cloudPath + "/" + rel;
        }

        public static string ProviderNameFromCloudPath(string cloudPath)
        {
            string remote = RemoteName(cloudPath);
            foreach (var pair in ProviderRemotes)
            {
                if (string.Equals(pair.Value, remote, StringComparison.OrdinalIgnoreCase)) return pair.Key;
            }
            return remote;
        }

        public static string DisplayName(string cloudPath)
        {
            string sub = CloudSubPath(cloudPath);
            return sub.Length == 0 ? ProviderNameFromCloudPath(cloudPath) : sub.Substring(sub.LastIndexOf('/') + 1);
        }

        public static bool IsSynologyProvider(string providerOrRemote)
        {
            return (providerOrRemote ?? string.Empty).IndexOf("synology", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string RemoteName(string cloudPath)
        {
            int colon = (cloudPath ?? string.Empty).IndexOf(':');
            return colon < 0 ? (cloudPath ?? string.Empty) : cloudPath.Substring(0, colon);
        }
    }
}
