/*
 * Opens an authenticated connection to the `\\server\share` root of a UNC path for the lifetime of
 * one instance, and cancels it on `Dispose`. Any other path is ignored. Static helpers reduce a
 * path to its server or share root and can drop an existing connection.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WelleVik
{
    // Connessione a una condivisione \\server\share con credenziali (mpr.dll); per gli altri percorsi non fa nulla.
    internal sealed class NetworkConnection : IDisposable
    {
        private string connectedShare;

        public NetworkConnection(string path, string userName, string password)
        {
            if (!IsUnc(path)) return;
            string share = ShareRoot(path);
            // A blank user name passes null for both user and password to `WNetAddConnection2`, so
            // the call uses the current account's credentials. `Type = 1` is the disk resource
            // type.
            bool currentAccount = string.IsNullOrWhiteSpace(userName);
            var resource = new NetResource { Type = 1, RemoteName = share };
            int result = WNetAddConnection2(resource, currentAccount ? null : password, currentAccount ? null : userName, 0);
            if (result != 0) throw new Win32Exception(result);
            // Set only after a successful call, so `Dispose` cancels only a connection this
            // instance added.
            connectedShare = share;
        }

        /// <summary>
        /// Example: `\\srv\share\dir` gives `\\srv`, and null gives `\\`.
        /// </summary>
        public static string GetServerRoot(string uncPath)
        {
            return @"\\" + (uncPath ?? string.Empty).TrimStart('\\').Split('\\', '/')[0];
        }

        // Chiude la connessione alla condivisione, anche se non creata dal programma.
        public static void Disconnect(string path, bool force)
        {
            if (IsUnc(path)) WNetCancelConnection2(ShareRoot(path), 0, force);
        }

        /// <summary>
        /// Forces the cancel even if files are still open on the share. Clearing the field makes a
        /// second `Dispose` do nothing.
        /// </summary>
        public void Dispose()
        {
            if (connectedShare == null) return;
            WNetCancelConnection2(connectedShare, 0, true);
            connectedShare = null;
        }

        private static bool IsUnc(string path)
        {
            return path != null && path.StartsWith(@"\\", StringComparison.Ordinal);
        }

        /// <summary>
        /// Example: `\\srv\share\a/b` gives `\\srv\share`. A path with only one segment, such as
        /// `\\srv`, falls back to the server root.
        /// </summary>
        private static string ShareRoot(string path)
        {
            string[] parts = path.TrimStart('\\').Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length > 1 ? @"\\" + parts[0] + @"\" + parts[1] : GetServerRoot(path);
        }

        /// <summary>
        /// The field order and Unicode marshalling must match the Win32 `NETRESOURCE` structure
        /// that `mpr.dll` reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class NetResource
        {
            public int Scope;
            public int Type;
            public int DisplayType;
            public int Usage;
            public string LocalName;
            public string RemoteName;
            public string Comment;
            public string Provider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NetResource netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);
    }
}
