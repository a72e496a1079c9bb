using System;
using System.IO;

namespace WelleVik
{
    internal static class Program
    {
        public static bool PendingRestart { get; set; }

        public static void WriteStartupDiagnostic(string stage, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(AppConfig.LogFolder);
                File.AppendAllText(Path.Combine(AppConfig.LogFolder, "Avvio_diagnostica.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + stage + "] " + ex + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}
