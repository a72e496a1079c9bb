/*
 * Opens a .emmebackup archive in a modal explorer window after rejecting a blank or nonexistent
 * path with FileNotFoundException, then disposes the form once the dialog returns.
 */
using System.IO;

namespace WelleVik
{
    internal static class WindowsArchiveExplorer
    {
        public static void Open(string archivePath)
        {
            if (string.IsNullOrWhiteSpace(archivePath) || !File.Exists(archivePath))
            {
                throw new FileNotFoundException(Localization.L("Archivio .emmebackup non trovato."), archivePath);
            }

            using (TalrovelBackupExplorerForm explorer = new TalrovelBackupExplorerForm(archivePath))
            {
                explorer.ShowDialog();
            }
        }
    }
}
