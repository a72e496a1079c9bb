/*
 * Holds one progress snapshot: percent, current item, files done and total.
 */
namespace WelleVik
{
    internal sealed class BackupProgress
    {
        public int Percent { get; set; }
        public string CurrentItem { get; set; }
        public long FilesProcessed { get; set; }
        public long TotalFiles { get; set; }
    }
}
