using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace WelleVik
{
    // Coda delle richieste pianificate condivisa tra processi: l'istanza avviata dalla
    // pianificazione consegna la richiesta a quella gia in esecuzione (FIFO, file bloccato).
    internal static class ScheduledRequestQueue
    {
        private static string QueuePath
        {
            get { return Path.Combine(AppConfig.DataFolder, "scheduled_queue.txt"); }
        }

        public static bool HasPending
        {
            get
            {
                // Reads the length without taking the lock. Any I/O error while checking is
                // reported as nothing pending.
                try { return File.Exists(QueuePath) && new FileInfo(QueuePath).Length > 0; }
                catch { return false; }
            }
        }

        public static void Enqueue(string ownerProfileName, string profileName)
        {
            // An entry is owner and profile joined by one tab, with null written as empty. An
            // identical entry already queued is not added again.
            string entry = (ownerProfileName ?? string.Empty) + "\t" + (profileName ?? string.Empty);
            Update(lines =>
            {
                if (!lines.Contains(entry)) lines.Add(entry);
                return true;
            });
        }

        public static bool TryDequeue(out string ownerProfileName, out string profileName)
        {
            string entry = null;
            Update(lines =>
            {
                if (lines.Count == 0) return false;
                entry = lines[0];
                lines.RemoveAt(0);
                return true;
            });
            // With no entry, both outputs are null. Owner is the first field and profile the last,
            // so an entry with no tab gives the same text for both.
            string[] parts = (entry ?? string.Empty).Split('\t');
            ownerProfileName = entry == null ? null : parts[0];
            profileName = entry == null ? null : parts[parts.Length - 1];
            return entry != null;
        }

        // Legge e riscrive il file sotto blocco esclusivo (LockFile / fcntl), ritentando se occupato.
        private static void Update(Func<List<string>, bool> change)
        {
            Directory.CreateDirectory(AppConfig.DataFolder);
            for (int attempt = 0; ; attempt++)
            {
                // The file is opened with FileShare.ReadWrite so other processes can open it too.
                // Mutual exclusion comes only from the byte-range lock below.
                FileStream stream = new FileStream(QueuePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                try
                {
                    // Every caller locks the same first byte, so that byte serves as the
                    // cross-process mutex.
                    stream.Lock(0, 1);
                }
                catch (IOException)
                {
                    stream.Dispose();
                    // Retries up to 201 times, 25 ms apart (about 5 s), then rethrows the last
                    // lock failure.
                    if (attempt >= 200) throw;
                    Thread.Sleep(25);
                    continue;
                }
                using (stream)
                {
                    // Blank lines are dropped and CRLF endings are accepted.
                    List<string> lines = new StreamReader(stream, Encoding.UTF8).ReadToEnd().Split('\n').Select(x => x.TrimEnd('\r')).Where(x => x.Length > 0).ToList();
                    // When the callback returns false, the file is not rewritten.
                    if (change(lines))
                    {
                        byte[] data = Encoding.UTF8.GetBytes(string.Concat(lines.Select(x => x + "\n")));
                        // Truncating also moves the position back to 0, so the write starts at the
                        // beginning of the file.
                        stream.SetLength(0);
                        stream.Write(data, 0, data.Length);
                        stream.Flush();
                    }
                    // If the callback throws, disposing the stream closes the handle, which also
                    // releases the lock.
                    stream.Unlock(0, 1);
                    return;
                }
            }
        }
    }
}
