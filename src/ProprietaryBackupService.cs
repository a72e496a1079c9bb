/*
 * Writes and reads `.emmebackup` archives. Writing always goes through a temporary file: a header
 * built in memory is followed either by length-prefixed ZIP blocks or by one encrypted stream
 * holding the index and a ZIP. `Open` parses the header, then wraps each block, or the decrypted
 * payload, in a `BlockStream` window. It collects every ZIP entry into a
 * `TalrovelBackupArchiveSession`, which owns the file and all readers until disposed. Extraction
 * helpers turn entry paths into target paths that cannot leave the extraction root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace WelleVik
{
    // Archivio .emmebackup (little-endian):
    //   "ZNEMMEBK", uint16 versione, uint16 flag (bit0 cifrato), int64 CreatedUtc (tick), stringa FamilyId,
    //   non cifrato: indice sorgenti e rinomine, poi blocchi { "BLK1", int64 lunghezza, ZIP } chiusi da { "END1", 0 };
    //   cifrato: parametri chiave, poi il flusso cifrato di EncryptionService con indice e un unico ZIP.
    internal static class ProprietaryBackupService
    {
        /// <summary>
        /// Both markers are 4 ASCII bytes, and each is always followed by an 8-byte length, so
        /// every block header is exactly 12 bytes.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("ZNEMMEBK");
        private static readonly byte[] BlockMarker = Encoding.ASCII.GetBytes("BLK1");
        private static readonly byte[] EndMarker = Encoding.ASCII.GetBytes("END1");
        private const ushort CurrentVersion = 1;
        private const ushort FlagEncrypted = 1;

        /// <summary>
        /// The direct form is a chunked archive with exactly one block, filled by the caller's ZIP
        /// callback.
        /// </summary>
        public static void CreateDirect(string archivePath, AppConfig config, string encryptionPassword, Dictionary<string, string> renames, Action<ZipArchive> writeContent)
        {
            // La password arriva sempre dall'interfaccia, anche a cifratura spenta: qui non si usa.
            if (config.EncryptionEnabled) throw new InvalidOperationException(Localization.L("La scrittura diretta cifrata non e ancora disponibile."));
            WriteBlocks(archivePath, config, renames, writer => writer.AddChunk(writeContent));
        }

        public static void CreateChunked(string archivePath, AppConfig config, string encryptionPassword, Dictionary<string, string> renames, Action<TalrovelBackupChunkWriter> writeChunks)
        {
            if (config.EncryptionEnabled) throw new InvalidOperationException(Localization.L("La scrittura a blocchi cifrata non e ancora disponibile."));
            WriteBlocks(archivePath, config, renames, writeChunks);
        }

        /// <summary>
        /// Writes the header with the key parameters in clear. Then the index and a single ZIP
        /// follow inside the encrypting stream, in that order, because `Open` reads them back in
        /// that same order.
        /// </summary>
        public static void CreateDirectEncrypted(string archivePath, AppConfig config, string encryptionPassword, Dictionary<string, string> renames, Action<ZipArchive> writeContent)
        {
            var header = NewHeader(config, renames);
            header.Encrypted = true;
            header.Key = EncryptionService.CipherKey.Create(encryptionPassword);
            WriteArchive(archivePath, output =>
            {
                byte[] head = BuildHeader(header);
                output.Write(head, 0, head.Length);
                // The exact clear header bytes are handed to the encrypting stream. `Open`
                // re-reads those same bytes and passes them to `Unlock`, so the header must not
                // change after this point.
                using (var encrypting = new EncryptionService.EncryptingStream(output, header.Key, head))
                {
                    using (var writer = new BinaryWriter(encrypting, Encoding.UTF8, true)) WriteIndex(writer, header);
                    using (var zip = new ZipArchive(encrypting, ZipArchiveMode.Create, true)) writeContent(zip);
                    // Called before the encrypting stream is disposed, after the ZIP has been
                    // closed and has written its central directory.
                    encrypting.Finish();
                }
            });
        }

        public static TalrovelBackupHeader ReadHeader(string archivePath)
        {
            using (var stream = LongPathSupport.OpenFile(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.None))
            {
                return ReadHeader(stream);
            }
        }

        /// <summary>
        /// Any failure, such as a missing file or a bad header, gives false, and so does a readable
        /// header with an empty family id.
        /// </summary>
        public static bool TryReadFamilyId(string archivePath, out string familyId)
        {
            familyId = null;
            try
            {
                familyId = ReadHeader(archivePath).FamilyId;
                return !string.IsNullOrEmpty(familyId);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The returned session owns the opened file. On any exception the partly built session is
        /// disposed, which closes the file, and the exception is rethrown.
        /// </summary>
        public static TalrovelBackupArchiveSession Open(string archivePath, string password, CancellationToken token = default(CancellationToken), IProgress<EncryptionService.DecryptProgress> progress = null)
        {
            var file = LongPathSupport.OpenFile(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.RandomAccess);
            var session = new TalrovelBackupArchiveSession(file);
            try
            {
                var header = ReadHeader(file);
                session.Header = header;
                if (header.Encrypted)
                {
                    if (string.IsNullOrEmpty(password)) throw new InvalidOperationException(Localization.L("Questo archivio è cifrato. Inserire la password."));
                    // Bytes 0 through `PayloadOffset` are the clear header, re-read from the start
                    // of the file for the decryption call.
                    var head = new byte[header.PayloadOffset];
                    file.Position = 0;
                    file.Read(head, 0, head.Length);
                    var data = EncryptionService.Unlock(file, header.PayloadOffset, header.Key, head, password, token, progress);
                    session.Add(data);
                    ReadIndex(new BinaryReader(data, Encoding.UTF8, true), header);
                    // After the index, the rest of the decrypted stream is one ZIP, exposed as a
                    // window that starts at the current position.
                    session.AddBlock(new BlockStream(data, data.Position, data.Length - data.Position));
                    ReportOpened(progress, data.Length);
                    return session;
                }
                // Walks the blocks from `PayloadOffset`. Example: a block at position 100 with
                // length 500 has its data at 112 to 611, and the next marker starts at 612. The
                // walk ends at `END1`.
                long position = header.PayloadOffset;
                int blocks = 0;
                var marker = new byte[4];
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    // At least 12 bytes are needed to read a marker and its length. A file cut
                    // before `END1` fails here.
                    if (file.Length - position < 12) throw new InvalidDataException(Localization.L("Archivio .emmebackup incompleto: intestazione blocco mancante."));
                    file.Position = position;
                    var reader = new BinaryReader(file);
                    reader.Read(marker, 0, 4);
                    long length = reader.ReadInt64();
                    // The length of `END1` is read but not checked. The end marker is tested
                    // before the block marker, so the end is accepted with any length value.
                    if (marker.SequenceEqual(EndMarker)) break;
                    if (!marker.SequenceEqual(BlockMarker)) throw new InvalidDataException(Localization.L("Archivio .emmebackup danneggiato: blocco dati non riconosciuto."));
                    // Rejects negative lengths and lengths running past the end of the file, which
                    // prevents windows outside the file and overflow of `position`.
                    if (length < 0 || length > file.Length - position - 12) throw new InvalidDataException(Localization.L("Archivio .emmebackup incompleto o danneggiato: dimensione blocco non valida."));
                    session.AddBlock(new BlockStream(file, position + 12, length));
                    blocks++;
                    position += 12 + length;
                }
                if (blocks == 0) throw new InvalidDataException(Localization.L("Archivio .emmebackup privo di blocchi dati."));
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Reads encrypted archives that have no `.emmebackup` header. `CreatedUtc` comes from the
        /// file's last write time, and `Sources` and `Renames` stay null.
        /// </summary>
        public static TalrovelBackupArchiveSession OpenLegacyEncrypted(string archivePath, string password, CancellationToken token, IProgress<EncryptionService.DecryptProgress> progress)
        {
            var file = LongPathSupport.OpenFile(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.RandomAccess);
            var session = new TalrovelBackupArchiveSession(file);
            try
            {
                session.Header = new TalrovelBackupHeader { Encrypted = true, CreatedUtc = LongPathSupport.GetLastWriteTimeUtc(archivePath) };
                var data = EncryptionService.OpenLegacy(file, password, token, progress);
                session.AddBlock(data);
                ReportOpened(progress, data.Length);
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        public static void ExtractEntry(ZipArchiveEntry entry, string targetPath, bool overwrite)
        {
            // An entry with an empty file name is a directory entry, so only the directory is
            // created.
            if (string.IsNullOrEmpty(entry.Name))
            {
                LongPathSupport.CreateDirectory(targetPath);
                return;
            }
            if (LongPathSupport.FileExists(targetPath))
            {
                if (!overwrite) throw new IOException(Localization.L("Il file esiste già: ") + targetPath);
                // An existing target is only replaced when `overwrite` is true; otherwise an
                // `IOException` naming the file is thrown.
                LongPathSupport.TryUnlockForOverwrite(targetPath);
            }
            string parent = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(parent)) LongPathSupport.CreateDirectory(parent);
            using (var input = entry.Open())
            using (var output = LongPathSupport.OpenFile(targetPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
            {
                input.CopyTo(output, 1024 * 1024);
            }
            // Restores the entry's timestamp after the stream is closed, so the copy itself does
            // not overwrite it.
            LongPathSupport.SetLastWriteTimeUtc(targetPath, entry.LastWriteTime.UtcDateTime);
        }

        /// <summary>
        /// Example: `dir\\sub/file.txt` becomes `dir/sub/file.txt` and then
        /// `root\dir\sub\file.txt`. The paths `a/../b`, `C:/x` and `/x` are rejected.
        /// </summary>
        public static string SafeCombineForExtraction(string root, string entryPath)
        {
            string relative = NormalizeEntryPath(entryPath).Trim('/');
            if (relative.Length == 0) throw new InvalidDataException(Localization.L("Percorso interno non valido: ") + entryPath);
            string[] parts = relative.Split('/');
            // Niente percorsi assoluti, lettere di unità o segmenti fatti solo di punti e spazi (".", "..").
            if (entryPath.StartsWith("/") || entryPath.StartsWith("\\") || relative.IndexOf(':') >= 0 || parts.Any(p => p.Trim('.', ' ').Length == 0))
                throw new InvalidDataException(Localization.L("Percorso interno non sicuro: ") + entryPath);
            return Path.Combine(root, string.Join(Path.DirectorySeparatorChar.ToString(), parts));
        }

        /// <summary>
        /// Turns backslashes into slashes, collapses repeated slashes and drops leading ones.
        /// Example: `\\a\\\b` becomes `a/b`, and null becomes an empty string.
        /// </summary>
        public static string NormalizeEntryPath(string entryPath)
        {
            string value = (entryPath ?? string.Empty).Replace('\\', '/');
            while (value.Contains("//")) value = value.Replace("//", "/");
            return value.TrimStart('/');
        }

        /// <summary>
        /// Reports a single completed state, with processed bytes equal to total, once the payload
        /// is available.
        /// </summary>
        private static void ReportOpened(IProgress<EncryptionService.DecryptProgress> progress, long total)
        {
            if (progress != null) progress.Report(new EncryptionService.DecryptProgress { Phase = EncryptionService.DecryptPhase.Decrypting, BytesProcessed = total, TotalBytes = total });
        }

        /// <summary>
        /// `Sources` is copied into a new list, while the `renames` dictionary is stored as given.
        /// </summary>
        private static TalrovelBackupHeader NewHeader(AppConfig config, Dictionary<string, string> renames)
        {
            return new TalrovelBackupHeader
            {
                FormatVersion = CurrentVersion,
                CreatedUtc = DateTime.UtcNow,
                FamilyId = BackupNaming.GetFamilyId(config),
                Sources = new List<string>(config.Sources ?? new List<string>()),
                Renames = renames ?? new Dictionary<string, string>()
            };
        }

        /// <summary>
        /// The header, including the clear index, is written first, then the caller's chunks.
        /// `Finish` then adds the end marker and makes sure there is at least one block.
        /// </summary>
        private static void WriteBlocks(string archivePath, AppConfig config, Dictionary<string, string> renames, Action<TalrovelBackupChunkWriter> writeChunks)
        {
            var header = NewHeader(config, renames);
            WriteArchive(archivePath, output =>
            {
                byte[] head = BuildHeader(header);
                output.Write(head, 0, head.Length);
                var writer = new TalrovelBackupChunkWriter(output);
                writeChunks(writer);
                writer.Finish();
            });
        }

        // Scrive su <archivio>.tmp e sostituisce il file solo a scrittura completata.
        private static void WriteArchive(string archivePath, Action<Stream> write)
        {
            // Any temporary file left after a failure is removed in the `finally` block. After
            // success, the move has already consumed it.
            if (string.IsNullOrWhiteSpace(archivePath)) throw new ArgumentException(Localization.L("Percorso archivio non valido."));
            string temp = archivePath + ".tmp";
            try
            {
                using (var output = LongPathSupport.OpenFile(temp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                {
                    write(output);
                }
                // The previous archive is deleted before the move, because `MoveFile` is given a
                // target that must not already exist.
                if (LongPathSupport.FileExists(archivePath)) LongPathSupport.DeleteFile(archivePath);
                LongPathSupport.MoveFile(temp, archivePath);
            }
            finally
            {
                if (LongPathSupport.FileExists(temp)) LongPathSupport.DeleteFile(temp);
            }
        }

        /// <summary>
        /// Layout: 8 magic bytes, a `ushort` version, a `ushort` flag, 8 bytes of ticks and a
        /// length-prefixed UTF-8 family id. That is followed by either the key parameters
        /// (encrypted) or the index (clear).
        /// </summary>
        private static byte[] BuildHeader(TalrovelBackupHeader header)
        {
            using (var ms = new MemoryStream())
            using (var writer = new BinaryWriter(ms, Encoding.UTF8))
            {
                writer.Write(Magic);
                writer.Write(CurrentVersion);
                writer.Write(header.Encrypted ? FlagEncrypted : (ushort)0);
                writer.Write(header.CreatedUtc.Ticks);
                writer.Write(header.FamilyId ?? string.Empty);
                if (header.Encrypted) header.Key.Write(writer);
                else WriteIndex(writer, header);
                writer.Flush();
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A truncated stream raises `EndOfStreamException`, which is an `IOException`.
        /// Out-of-range ticks raise an `ArgumentException`. Both become the generic "not
        /// recognised" error, while the explicit version error keeps its own message.
        /// </summary>
        private static TalrovelBackupHeader ReadHeader(Stream stream)
        {
            string invalid = Localization.L("File .emmebackup non riconosciuto o danneggiato.");
            var reader = new BinaryReader(stream, Encoding.UTF8);
            try
            {
                if (!reader.ReadBytes(Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException(invalid);
                ushort version = reader.ReadUInt16();
                if (version != CurrentVersion) throw new InvalidDataException(Localization.L("Versione del formato .emmebackup non supportata: ") + version);
                var header = new TalrovelBackupHeader { FormatVersion = version, Encrypted = (reader.ReadUInt16() & FlagEncrypted) != 0 };
                header.CreatedUtc = new DateTime(reader.ReadInt64(), DateTimeKind.Utc);
                header.FamilyId = reader.ReadString();
                if (header.Encrypted) header.Key = EncryptionService.CipherKey.Read(reader, invalid);
                else ReadIndex(reader, header);
                // For clear archives this is the first block marker. For encrypted archives it is
                // the start of the encrypted stream.
                header.PayloadOffset = stream.Position;
                return header;
            }
            catch (IOException)
            {
                throw new InvalidDataException(invalid);
            }
            catch (ArgumentException)
            {
                throw new InvalidDataException(invalid);
            }
        }

        /// <summary>
        /// Counts are `int32` and strings are length-prefixed. A null value is written as an empty
        /// string, so it reads back as empty, not null.
        /// </summary>
        private static void WriteIndex(BinaryWriter writer, TalrovelBackupHeader header)
        {
            writer.Write(header.Sources.Count);
            foreach (var source in header.Sources) writer.Write(source ?? string.Empty);
            writer.Write(header.Renames.Count);
            foreach (var pair in header.Renames)
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value ?? string.Empty);
            }
        }

        private static void ReadIndex(BinaryReader reader, TalrovelBackupHeader header)
        {
            int count = reader.ReadInt32();
            // Each string takes at least its one-byte length prefix, so a count larger than the
            // remaining bytes must be corrupt. This bound stops huge loops over garbage data.
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException(Localization.L("Indice sorgenti non valido."));
            header.Sources = new List<string>();
            for (int i = 0; i < count; i++) header.Sources.Add(reader.ReadString());
            count = reader.ReadInt32();
            if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException(Localization.L("Indice rinomine non valido."));
            // Rename keys are compared ignoring case, so keys that differ only in case collapse to
            // one entry, and the last one read wins.
            header.Renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < count; i++) header.Renames[reader.ReadString()] = reader.ReadString();
        }

        /// <summary>
        /// Writes `BLK1` blocks to a seekable output. Each block's length is filled in after its
        /// ZIP has been written.
        /// </summary>
        internal sealed class TalrovelBackupChunkWriter
        {
            private readonly Stream _output;
            private int _blocks;

            internal TalrovelBackupChunkWriter(Stream output)
            {
                _output = output;
            }

            // Ogni blocco è uno ZIP autonomo: lo ZIP scrive su un flusso non posizionabile con offset relativi al blocco.
            public void AddChunk(Action<ZipArchive> writeChunk)
            {
                if (writeChunk == null) throw new ArgumentException(Localization.L("Blocco .emmebackup vuoto o non valido."));
                // The marker is first written with length 0 as a placeholder, then overwritten
                // once the ZIP size is known.
                long start = _output.Position;
                WriteMarker(BlockMarker, 0);
                // The window is write-only and non-seekable. The ZIP is disposed, flushing its
                // central directory, before `end` is read.
                using (var zip = new ZipArchive(new BlockStream(_output, 0, -1), ZipArchiveMode.Create, true)) writeChunk(zip);
                long end = _output.Position;
                _output.Position = start;
                // Example: `start` 100 and `end` 612 give a length of 612 minus 100 minus 12,
                // which is 500 bytes of ZIP data after the 12-byte header.
                WriteMarker(BlockMarker, end - start - 12);
                _output.Position = end;
                _blocks++;
            }

            internal void Finish()
            {
                // Un'esecuzione senza file produce comunque un archivio valido con un blocco vuoto.
                if (_blocks == 0) AddChunk(zip => { });
                // The end marker carries length 0 and ends the walk in `Open`.
                WriteMarker(EndMarker, 0);
            }

            private void WriteMarker(byte[] marker, long length)
            {
                _output.Write(marker, 0, marker.Length);
                _output.Write(BitConverter.GetBytes(length), 0, 8);
            }
        }

        // Finestra [start, start+length) in sola lettura su un flusso condiviso; con length < 0, scrittura
        // in avanti non posizionabile che non chiude il flusso sottostante.
        private sealed class BlockStream : Stream
        {
            /// <summary>
            /// Several windows may share one inner stream, so each read sets the inner position
            /// itself rather than trusting where another window left it.
            /// </summary>
            private readonly Stream _inner;
            private readonly long _start;
            private readonly long _length;
            private long _position;

            internal BlockStream(Stream inner, long start, long length)
            {
                _inner = inner;
                _start = start;
                _length = length;
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                // A window may be positioned past its end by `Seek`. Reads there return 0.
                if (_position >= _length) return 0;
                _inner.Position = _start + _position;
                // The count is clamped to the bytes left in the window. Example: with `_length`
                // 500, `_position` 480 and `count` 4096, only 20 bytes are read.
                int read = _inner.Read(buffer, offset, (int)Math.Min(count, _length - _position));
                _position += read;
                return read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                // Read-only windows reject writes. Write-mode windows only count bytes, so
                // `Position` reports the offset within the block.
                if (CanRead) throw new NotSupportedException();
                _inner.Write(buffer, offset, count);
                _position += count;
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                if (!CanSeek) throw new NotSupportedException();
                // A seek from the end is measured from the window length. Targets beyond the end
                // are allowed, and only negative ones are rejected.
                long target = origin == SeekOrigin.Begin ? offset : origin == SeekOrigin.Current ? _position + offset : _length + offset;
                if (target < 0) throw new IOException(Localization.L("Posizione non valida."));
                return _position = target;
            }

            /// <summary>
            /// The mode is fixed by the sign of `length` at construction: a length of 0 or more
            /// means read and seek, and a negative length means forward-only write.
            /// </summary>
            public override bool CanRead { get { return _length >= 0; } }
            public override bool CanSeek { get { return _length >= 0; } }
            public override bool CanWrite { get { return _length < 0; } }
            public override long Length { get { if (!CanSeek) throw new NotSupportedException(); return _length; } }
            public override long Position { get { return _position; } set { Seek(value, SeekOrigin.Begin); } }
            public override void Flush() { if (CanWrite) _inner.Flush(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
        }
    }

    internal sealed class TalrovelBackupHeader
    {
        public int FormatVersion { get; set; }
        public bool Encrypted { get; set; }
        public DateTime CreatedUtc { get; set; }
        public string FamilyId { get; set; }
        public List<string> Sources { get; set; }
        public Dictionary<string, string> Renames { get; set; }
        internal EncryptionService.CipherKey Key { get; set; }
        internal long PayloadOffset { get; set; }
    }

    // Archivio aperto: tutte le voci dei blocchi restano valide fino a Dispose.
    internal sealed class TalrovelBackupArchiveSession : IDisposable
    {
        /// <summary>
        /// Holds the file first, then decrypted streams and ZIP readers, in the order they were
        /// opened.
        /// </summary>
        private readonly List<IDisposable> _resources = new List<IDisposable>();
        private readonly List<ZipArchiveEntry> _entries = new List<ZipArchiveEntry>();

        internal TalrovelBackupArchiveSession(Stream file)
        {
            _resources.Add(file);
        }

        public TalrovelBackupHeader Header { get; internal set; }
        public IReadOnlyList<ZipArchiveEntry> Entries { get { return _entries; } }
        public int EntryCount { get { return _entries.Count; } }

        internal void Add(IDisposable resource)
        {
            _resources.Add(resource);
        }

        internal void AddBlock(Stream block)
        {
            // The ZIP owns its block stream and closes it on dispose. `BlockStream` does not close
            // the shared inner stream.
            var zip = new ZipArchive(block, ZipArchiveMode.Read, false);
            _resources.Add(zip);
            _entries.AddRange(zip.Entries);
        }

        public void Dispose()
        {
            // Disposes in reverse order, so the ZIP readers close before the streams under them.
            // Exceptions are swallowed so that every resource is still released.
            for (int i = _resources.Count - 1; i >= 0; i--)
            {
                try { _resources[i].Dispose(); }
                catch { }
            }
            _resources.Clear();
            _entries.Clear();
        }
    }
}
