/*
 * Exercises the backup archive formats end to end against real files in a temporary folder owned
 * by each test instance. The constructor builds two source folders holding a small text file, a
 * nested 200 KiB random file and a second text file, and Dispose removes the whole tree. Each test
 * writes archives through ProprietaryBackupService or EncryptionService, with WriteFolders as the
 * content callback. It then reads them back with ReadEntry and compares bytes, or corrupts chosen
 * bytes and checks the exact rejection message. AssertMessage compares exception text with the
 * localized form of an Italian key, so those keys must match the production strings exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace WelleVik.Tests
{
    public class ArchiveTests : IDisposable
    {
        /// <summary>
        /// Unique for each instance, and xUnit builds a new instance for every test, so every file
        /// a test makes lives below this folder and Dispose removes it in one call.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "wv_arc_" + Guid.NewGuid().ToString("N"));
        private readonly string _a;
        private readonly string _b;
        /// <summary>
        /// Filled from a Random seeded with 7 in the constructor, so the content is the same on
        /// every run; tests compare it byte for byte after each round trip.
        /// </summary>
        private readonly byte[] _big = new byte[200 * 1024];

        /// <summary>
        /// Records every phase reported by a decryption in call order, so tests can check which
        /// phase comes first or last.
        /// </summary>
        private sealed class Recorder : IProgress<EncryptionService.DecryptProgress>
        {
            public readonly List<EncryptionService.DecryptPhase> Phases = new List<EncryptionService.DecryptPhase>();
            public void Report(EncryptionService.DecryptProgress value) { Phases.Add(value.Phase); }
        }

        public ArchiveTests()
        {
            new Random(7).NextBytes(_big);
            // The leaf names Documenti and Foto become the top-level entry names in the archive,
            // as in Documenti/sub/grande.bin.
            _a = Path.Combine(_root, "src", "Documenti");
            _b = Path.Combine(_root, "src", "Foto");
            Directory.CreateDirectory(Path.Combine(_a, "sub"));
            Directory.CreateDirectory(_b);
            File.WriteAllText(Path.Combine(_a, "nota.txt"), "testo segreto");
            File.WriteAllBytes(Path.Combine(_a, "sub", "grande.bin"), _big);
            File.WriteAllText(Path.Combine(_b, "foto.txt"), "immagine");
        }

        public void Dispose()
        {
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        /// <summary>
        /// Both folders are sources, in this order; the archive header and the backup family both
        /// depend on this list, as the round-trip test shows by removing one.
        /// </summary>
        private AppConfig Config(bool encrypted)
        {
            return new AppConfig { ProprietaryArchive = true, EncryptionEnabled = encrypted, Sources = new List<string> { _a, _b } };
        }

        // Come WriteArchiveContent: voci "<cartella>/<relativo>" più una voce cartella.
        private void WriteFolders(ZipArchive zip)
        {
            // Each folder gives one entry ending in / plus one entry per file, and subfolders such
            // as sub get no entry of their own, so the two folders yield five entries in all.
            foreach (var folder in new[] { _a, _b })
            {
                string leaf = Path.GetFileName(folder);
                zip.CreateEntry(leaf + "/");
                // The relative part is cut after the folder path and its separator, and
                // backslashes become /, so a file at ...\Documenti\sub\grande.bin is stored as
                // Documenti/sub/grande.bin.
                foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(file, leaf + "/" + file.Substring(folder.Length + 1).Replace('\\', '/'), CompressionLevel.Fastest);
            }
        }

        /// <summary>
        /// Single throws when no entry or several entries have the name; the whole decompressed
        /// content is returned.
        /// </summary>
        private static byte[] ReadEntry(TalrovelBackupArchiveSession session, string name)
        {
            var entry = session.Entries.Single(e => e.FullName == name);
            using (var input = entry.Open())
            using (var ms = new MemoryStream())
            {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// The expected text goes through Localization.L, so the check holds under any active
        /// language; ThrowsAny also accepts subclasses of T.
        /// </summary>
        private static void AssertMessage<T>(string key, Action action) where T : Exception
        {
            Assert.Equal(Localization.L(key), Assert.ThrowsAny<T>(action).Message);
        }

        /// <summary>
        /// Passed as a key to AssertMessage; the tests below expect this same message for a wrong
        /// password, tampered ciphertext and a truncated encrypted file.
        /// </summary>
        private static readonly string WrongPassword = "Password errata oppure backup cifrato danneggiato.";

        [Fact]
        public void PlainArchiveRoundTripKeepsHeaderEntriesAndContent()
        {
            string archive = Path.Combine(_root, "Backup_plain.emmebackup");
            var config = Config(false);
            // Stored in the header as given; the test reads back the same key and value.
            var renames = new Dictionary<string, string> { { "Foto/foto_.txt", "Foto/foto?.txt" } };
            // A password is passed, but with encryption off the archive still opens with an empty
            // one; no .tmp file may remain once CreateDirect returns.
            ProprietaryBackupService.CreateDirect(archive, config, "ignorata", renames, WriteFolders);
            Assert.False(File.Exists(archive + ".tmp"));

            var header = ProprietaryBackupService.ReadHeader(archive);
            Assert.False(header.Encrypted);
            Assert.Equal(new[] { _a, _b }, header.Sources);
            Assert.Equal("Foto/foto?.txt", header.Renames["Foto/foto_.txt"]);
            // Family membership depends on the configured sources: dropping Foto from the list
            // means the same file no longer belongs.
            Assert.True(BackupNaming.BelongsToFamily(new FileInfo(archive), config));
            config.Sources.RemoveAt(1);
            Assert.False(BackupNaming.BelongsToFamily(new FileInfo(archive), config));

            string output = Path.Combine(_root, "out");
            using (var session = ProprietaryBackupService.Open(archive, ""))
            {
                // Five entries: the folder entries Documenti/ and Foto/, plus nota.txt,
                // sub/grande.bin and foto.txt.
                Assert.Equal(5, session.EntryCount);
                Assert.Equal(_big, ReadEntry(session, "Documenti/sub/grande.bin"));
                // Every entry, folder entries included, is extracted with overwrite allowed, at
                // the path SafeCombineForExtraction maps its name to under output.
                foreach (var entry in session.Entries)
                    ProprietaryBackupService.ExtractEntry(entry, ProprietaryBackupService.SafeCombineForExtraction(output, entry.FullName), true);
                var nota = session.Entries.Single(e => e.Name == "nota.txt");
                string target = Path.Combine(output, "Documenti", "nota.txt");
                // A second extraction of nota.txt with overwrite false must fail because the file
                // now exists; only the start of the message is checked.
                Assert.StartsWith(Localization.L("Il file esiste già: "), Assert.Throws<IOException>(() => ProprietaryBackupService.ExtractEntry(nota, target, false)).Message);
            }
            Assert.Equal(_big, File.ReadAllBytes(Path.Combine(output, "Documenti", "sub", "grande.bin")));
            Assert.Equal("immagine", File.ReadAllText(Path.Combine(output, "Foto", "foto.txt")));

            // Con la cifratura attiva la scrittura diretta in chiaro viene rifiutata.
            AssertMessage<InvalidOperationException>("La scrittura diretta cifrata non e ancora disponibile.",
                () => ProprietaryBackupService.CreateDirect(archive, Config(true), "pw", renames, WriteFolders));
        }

        [Fact]
        public void EncryptedArchiveOpensOnlyWithTheRightPasswordAndLeavesNoPlaintext()
        {
            string folder = Path.Combine(_root, "dest");
            Directory.CreateDirectory(folder);
            string archive = Path.Combine(folder, "Backup_enc.emmebackup");
            var config = Config(true);
            // The encrypted direct writer takes the password and an empty rename map; the plain
            // writer refuses this same encrypted config.
            ProprietaryBackupService.CreateDirectEncrypted(archive, config, "Segreta!1", new Dictionary<string, string>(), WriteFolders);

            var header = ProprietaryBackupService.ReadHeader(archive);
            Assert.True(header.Encrypted);
            // The header readable without a password carries no source list, yet the family id can
            // still be read and matches the one computed from the config.
            Assert.Null(header.Sources);
            string family;
            Assert.True(ProprietaryBackupService.TryReadFamilyId(archive, out family));
            Assert.Equal(BackupNaming.GetFamilyId(config), family);
            // The known plaintext of nota.txt must not appear anywhere in the file bytes.
            Assert.DoesNotContain("testo segreto", Encoding.UTF8.GetString(File.ReadAllBytes(archive)));

            // An empty password, a wrong one and an already cancelled token each make Open fail
            // before a session exists.
            AssertMessage<InvalidOperationException>("Questo archivio è cifrato. Inserire la password.", () => ProprietaryBackupService.Open(archive, ""));
            AssertMessage<Exception>(WrongPassword, () => ProprietaryBackupService.Open(archive, "sbagliata"));
            var cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            Assert.ThrowsAny<OperationCanceledException>(() => ProprietaryBackupService.Open(archive, "Segreta!1", cancelled.Token));

            var progress = new Recorder();
            using (var session = ProprietaryBackupService.Open(archive, "Segreta!1", CancellationToken.None, progress))
            {
                // Password verification is reported before any decryption progress.
                Assert.Equal(EncryptionService.DecryptPhase.VerifyingPassword, progress.Phases[0]);
                Assert.Contains(EncryptionService.DecryptPhase.Decrypting, progress.Phases);
                Assert.Equal(new[] { _a, _b }, session.Header.Sources);
                Assert.Equal(_big, ReadEntry(session, "Documenti/sub/grande.bin"));
                Assert.Equal("testo segreto", Encoding.UTF8.GetString(ReadEntry(session, "Documenti/nota.txt")));
            }
            // After the session is disposed, the destination folder holds only the archive, so
            // opening left no decrypted or temporary file beside it.
            Assert.Equal(new[] { archive }, Directory.GetFileSystemEntries(folder));

            // Un byte alterato nei dati cifrati viene rilevato alla lettura.
            byte[] bytes = File.ReadAllBytes(archive);
            // Flipping the low bit of the middle byte alters the encrypted data; the failure may
            // only surface while entries are read, so the lambda reads every entry fully.
            bytes[bytes.Length / 2] ^= 1;
            File.WriteAllBytes(archive, bytes);
            AssertMessage<Exception>(WrongPassword, () =>
            {
                using (var session = ProprietaryBackupService.Open(archive, "Segreta!1"))
                    foreach (var entry in session.Entries) using (var s = entry.Open()) s.CopyTo(Stream.Null);
            });
        }

        [Fact]
        public void ChunkedArchiveJoinsTheEntriesOfEveryBlock()
        {
            string archive = Path.Combine(_root, "Backup_chunk.emmebackup");
            // Counts chunk callbacks; the check after each AddChunk shows the callback has already
            // run when AddChunk returns.
            int written = 0;
            ProprietaryBackupService.CreateChunked(archive, Config(false), "", new Dictionary<string, string>(), writer =>
            {
                for (int i = 0; i < 3; i++)
                {
                    int block = i;
                    writer.AddChunk(zip =>
                    {
                        using (var s = zip.CreateEntry("cloud/blocco" + block + ".txt").Open())
                            s.Write(Encoding.UTF8.GetBytes("dati " + block), 0, 6);
                        written++;
                    });
                    Assert.Equal(block + 1, written);
                }
                // A null chunk callback is rejected with an ArgumentException.
                AssertMessage<ArgumentException>("Blocco .emmebackup vuoto o non valido.", () => writer.AddChunk(null));
            });
            // A plain archive opens with a null password as well as with an empty one.
            using (var session = ProprietaryBackupService.Open(archive, null))
            {
                // Three entries, one per chunk: the entries of all blocks are read as a single
                // archive.
                Assert.Equal(3, session.EntryCount);
                Assert.Equal("dati 2", Encoding.UTF8.GetString(ReadEntry(session, "cloud/blocco2.txt")));
            }

            // Un'esecuzione senza blocchi dà comunque un archivio valido e vuoto.
            ProprietaryBackupService.CreateChunked(archive, Config(false), "", null, writer => { });
            // The same path was overwritten by a run that adds no chunk and passes a null rename
            // map; the result still opens, with zero entries.
            using (var session = ProprietaryBackupService.Open(archive, ""))
                Assert.Equal(0, session.EntryCount);
            AssertMessage<InvalidOperationException>("La scrittura a blocchi cifrata non e ancora disponibile.",
                () => ProprietaryBackupService.CreateChunked(archive, Config(true), "pw", null, writer => { }));
        }

        [Fact]
        public void Eecr1ArchiveWriterIsReadBackByOpenLegacyEncrypted()
        {
            string archive = Path.Combine(_root, "Backup_legacy.emmebackup");
            // Come BackupEngine: ZIP scritto nel flusso in chiaro del writer, poi Finish.
            using (var file = LongPathSupport.OpenFile(archive, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
            using (var encrypting = EncryptionService.CreateArchiveWriter(file, "pw-legacy"))
            {
                // leaveOpen true keeps PlaintextStream open when the zip is disposed, so the zip's
                // central directory is written first and Finish can still run on the writer
                // afterwards.
                using (var zip = new ZipArchive(encrypting.PlaintextStream, ZipArchiveMode.Create, true)) WriteFolders(zip);
                encrypting.Finish();
            }
            // The legacy file counts as an encrypted backup but has no proprietary header:
            // ReadHeader throws and no family id can be read.
            Assert.True(EncryptionService.IsEncryptedBackupFile(archive));
            Assert.Throws<InvalidDataException>(() => ProprietaryBackupService.ReadHeader(archive));
            string family;
            Assert.False(ProprietaryBackupService.TryReadFamilyId(archive, out family));

            // OpenLegacyEncrypted presents the legacy file as a session whose header is marked
            // encrypted.
            using (var session = ProprietaryBackupService.OpenLegacyEncrypted(archive, "pw-legacy", CancellationToken.None, null))
            {
                Assert.True(session.Header.Encrypted);
                Assert.Equal(_big, ReadEntry(session, "Documenti/sub/grande.bin"));
            }
            AssertMessage<Exception>(WrongPassword, () => ProprietaryBackupService.OpenLegacyEncrypted(archive, "altra", CancellationToken.None, null));

            // Writer chiuso senza Finish (backup interrotto): il file troncato non si apre.
            using (var file = File.Create(archive))
            using (var encrypting = EncryptionService.CreateArchiveWriter(file, "pw-legacy"))
                encrypting.PlaintextStream.Write(_big, 0, _big.Length);
            // The writer above was disposed without Finish; the truncated file is refused with the
            // wrong-password message instead of being read as partial data.
            AssertMessage<Exception>(WrongPassword, () => ProprietaryBackupService.OpenLegacyEncrypted(archive, "pw-legacy", CancellationToken.None, null));
        }

        [Fact]
        public void EncryptFileAndDecryptFileRoundTripAndRefuseBadInput()
        {
            string source = Path.Combine(_a, "sub", "grande.bin");
            string encrypted = Path.Combine(_root, "dest", "Documenti", "sub", "grande.bin.emmecrypt");
            // The destination folders under dest are not created beforehand, so this call has to
            // create them for the test to pass.
            EncryptionService.EncryptFile(source, encrypted, "pw-file", CancellationToken.None);
            Assert.True(EncryptionService.IsEncryptedBackupFile(encrypted));

            string restoreFolder = Path.Combine(_root, "restore");
            string restored = Path.Combine(restoreFolder, "grande.bin");
            var progress = new Recorder();
            Directory.CreateDirectory(restoreFolder);
            // A wrong password fails before anything is written: the restore folder stays empty.
            AssertMessage<Exception>(WrongPassword, () => EncryptionService.DecryptFile(encrypted, restored, "errata", CancellationToken.None, progress));
            Assert.Empty(Directory.GetFileSystemEntries(restoreFolder));
            EncryptionService.DecryptFile(encrypted, restored, "pw-file", CancellationToken.None, progress);
            Assert.Equal(_big, File.ReadAllBytes(restored));
            // Phases accumulate over both calls, and the last one reported is Decrypting.
            Assert.Equal(EncryptionService.DecryptPhase.Decrypting, progress.Phases.Last());

            // A plain text file is not accepted as encrypted input.
            AssertMessage<InvalidDataException>("File cifrato non valido.", () => EncryptionService.DecryptFile(Path.Combine(_a, "nota.txt"), restored + "2", "pw-file", CancellationToken.None, null));
            byte[] bytes = File.ReadAllBytes(encrypted);
            // With byte 5 changed the file is rejected with a different message from the one
            // above: the format is reported as unrecognized.
            bytes[5] = 9;
            File.WriteAllBytes(encrypted, bytes);
            AssertMessage<InvalidDataException>("Formato di backup cifrato non riconosciuto.", () => EncryptionService.DecryptFile(encrypted, restored, "pw-file", CancellationToken.None, null));
        }

        [Fact]
        public void ReadHeaderAndOpenRejectFilesThatAreNotSoundArchives()
        {
            string other = Path.Combine(_root, "altro.emmebackup");
            // Arbitrary text fails header parsing with the generic message; a two-byte file fails
            // too and is not taken for an encrypted backup.
            File.WriteAllText(other, "non è un archivio, solo testo qualsiasi");
            AssertMessage<InvalidDataException>("File .emmebackup non riconosciuto o danneggiato.", () => ProprietaryBackupService.ReadHeader(other));
            File.WriteAllText(other, "ZN");
            Assert.Throws<InvalidDataException>(() => ProprietaryBackupService.ReadHeader(other));
            Assert.False(EncryptionService.IsEncryptedBackupFile(other));

            string archive = Path.Combine(_root, "Backup_x.emmebackup");
            ProprietaryBackupService.CreateDirect(archive, Config(false), "", null, WriteFolders);
            byte[] good = File.ReadAllBytes(archive);
            byte[] bytes = (byte[])good.Clone();
            // Byte 8 is read as the format version: setting it to 9 makes ReadHeader put 9 at the
            // end of the message.
            bytes[8] = 9;
            File.WriteAllBytes(archive, bytes);
            Assert.Equal(Localization.L("Versione del formato .emmebackup non supportata: ") + "9",
                Assert.Throws<InvalidDataException>(() => ProprietaryBackupService.ReadHeader(archive)).Message);

            // Offset of the first block marker in the unaltered archive.
            int payload = FindBlock(good);
            // Dropping the last 12 bytes gives a file that Open reports as missing a block header.
            File.WriteAllBytes(archive, good.Take(good.Length - 12).ToArray());
            AssertMessage<InvalidDataException>("Archivio .emmebackup incompleto: intestazione blocco mancante.", () => ProprietaryBackupService.Open(archive, ""));
            bytes = (byte[])good.Clone();
            // Overwriting the marker's first byte makes the block unrecognized.
            bytes[payload] = (byte)'X';
            File.WriteAllBytes(archive, bytes);
            AssertMessage<InvalidDataException>("Archivio .emmebackup danneggiato: blocco dati non riconosciuto.", () => ProprietaryBackupService.Open(archive, ""));
            bytes = (byte[])good.Clone();
            // The byte 11 places after the start of the marker is set to 0x40, which Open reports
            // as an invalid block size.
            bytes[payload + 11] = 0x40;
            File.WriteAllBytes(archive, bytes);
            AssertMessage<InvalidDataException>("Archivio .emmebackup incompleto o danneggiato: dimensione blocco non valida.", () => ProprietaryBackupService.Open(archive, ""));
        }

        /// <summary>
        /// Returns the first offset of the ASCII marker BLK1; the loop has no end test, so the
        /// marker has to be present.
        /// </summary>
        private static int FindBlock(byte[] data)
        {
            for (int i = 0; ; i++)
                if (data[i] == 'B' && data[i + 1] == 'L' && data[i + 2] == 'K' && data[i + 3] == '1') return i;
        }

        [Fact]
        public void SafeCombineForExtractionRefusesEntriesOutsideTheRoot()
        {
            string root = Path.Combine(_root, "out");
            // Backslashes and doubled slashes are both treated as separators, and the entry lands
            // under root.
            Assert.Equal(Path.Combine(root, "a", "b", "c.txt"), ProprietaryBackupService.SafeCombineForExtraction(root, "a\\b//c.txt"));
            // Parent segments, a . segment, rooted and drive paths and a .. followed by a space
            // are all refused, each message ending with the name exactly as given.
            foreach (var unsafePath in new[] { "../x", "a/../../x", "a/./b", "/etc/passwd", "\\x", "C:\\Windows\\x", ".. /x" })
                Assert.Equal(Localization.L("Percorso interno non sicuro: ") + unsafePath,
                    Assert.Throws<InvalidDataException>(() => ProprietaryBackupService.SafeCombineForExtraction(root, unsafePath)).Message);
            // An empty entry name gets its own message, with nothing appended after the key's
            // trailing space.
            AssertMessage<InvalidDataException>("Percorso interno non valido: ", () => ProprietaryBackupService.SafeCombineForExtraction(root, ""));
            Assert.Equal("", ProprietaryBackupService.NormalizeEntryPath(null));
            // Leading separators are dropped, doubled ones collapse, backslashes become / and a
            // trailing separator is kept: \\a//b\ gives a/b/.
            Assert.Equal("a/b/", ProprietaryBackupService.NormalizeEntryPath("\\\\a//b\\"));
        }

        [Fact]
        public void ExplorerFormLoadsThePlainArchiveEntries()
        {
            string archive = Path.Combine(_root, "Backup_view.emmebackup");
            ProprietaryBackupService.CreateDirect(archive, Config(false), "", null, WriteFolders);
            // Come WindowsArchiveExplorer.Open, ma non modale: l'archivio si carica all'evento Shown.
            UiThread.Run(seen =>
            {
                using (var form = new TalrovelBackupExplorerForm(archive))
                {
                    form.Show();
                    // The form keeps its tree and list in private fields, read here by reflection.
                    var tree = (TreeView)typeof(TalrovelBackupExplorerForm).GetField("_tree", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    var list = (ListView)typeof(TalrovelBackupExplorerForm).GetField("_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    // The archive loads after Shown, so messages are pumped for up to 15 seconds
                    // until the tree has nodes.
                    var deadline = DateTime.UtcNow.AddSeconds(15);
                    while (tree.Nodes.Count == 0 && DateTime.UtcNow < deadline)
                    {
                        Application.DoEvents();
                        Thread.Sleep(20);
                    }
                    // The root node's children and the list both show the two top folders, in
                    // order.
                    Assert.Equal(new[] { "Documenti", "Foto" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                    Assert.Equal(new[] { "Documenti", "Foto" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                    // Selecting Documenti fills the list with its contents, sub before nota.txt.
                    tree.SelectedNode = tree.Nodes[0].Nodes[0];
                    Assert.Equal(new[] { "sub", "nota.txt" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                    form.Close();
                }
                // Run takes a task-returning callback; the work here is synchronous, so an already
                // completed task is returned.
                return Task.FromResult(0);
            });
        }
    }
}
