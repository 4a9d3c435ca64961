/*
 * Keeps one append stream open on a recovery journal and either appends a batch as a flushed frame
 * or rewrites the whole journal from a snapshot. TryAppend stores where each frame landed on the
 * batch itself. When an append throws, the first failed start offset is remembered and the stream
 * is dropped, and the next GetJournalStream call truncates the file back to that offset before
 * anything else is written. TryRewriteSnapshot writes every entry to a sibling .tmp file, builds a
 * key-to-location index, swaps the file into place and reopens it. Two reusable buffers hold
 * payloads after FrameHeaderMaxBytes reserved leading bytes.
 */
#region

using System.Buffers;
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

#endregion

namespace WELBEZO.Boot.Services.Data.Stores;

internal sealed partial class DataStoreService
{
    /// <summary>预写日志恢复流的持久会话。</summary>
    private sealed partial class RecoverJournalSession : IDisposable
    {
        private const int StreamBufferSize = 65536;
        private const int FrameHeaderMaxBytes = 80;

        private readonly string _journalPath;
        private readonly string _tempPath;
        private FileStream _journalStream;
        /// <summary>
        /// Holds the start offset of the first failed append since the last rollback; later
        /// failures keep it, so the rollback cuts back to the last good end.
        /// </summary>
        private long? _failedAppendOffset;
        private readonly JournalBuffer _payload = new JournalBuffer();
        private readonly JournalBuffer _compressed = new JournalBuffer();

        /// <summary>
        /// Optional timing hook that receives a stage name and elapsed milliseconds; when it is
        /// null, no timestamps are taken.
        /// </summary>
        internal Action<string, double> MeasureStage { get; set; }

        /// <summary>
        /// Maps each snapshot entry's idempotency key to its offset and length in the rewritten
        /// journal, and it is replaced only after the new file is in place.
        /// </summary>
        internal Dictionary<string, (long, int)> SnapshotIndex { get; private set; } = new Dictionary<string, (long, int)>();

        internal int BufferRetainBytes { get; set; } = 65536;

        internal RecoverJournalSession(string journalPath)
        {
            _journalPath = journalPath;
            _tempPath = journalPath + ".tmp";
        }

        internal bool TryAppend(PersistedDataBatch entry, JsonSerializerOptions serializerOptions, out Exception error)
        {
            error = null;
            long? offset = null;
            try
            {
                FileStream stream = GetJournalStream();
                // Seeking to the end gives the frame's start offset, which is also the rollback
                // point if this append fails.
                offset = stream.Seek(0, SeekOrigin.End);
                WriteBatch(stream, entry, serializerOptions, entry.IsDeleted ? "wal.tombstone" : "wal.payload");
                FlushJournal(stream, entry.IsDeleted ? "wal.tombstone.fsync" : "wal.payload.fsync", MeasureStage);
                // Offset, length and path are set only after the flush succeeds, so a failed
                // append leaves the batch's recorded location unchanged.
                entry.Offset = offset.Value;
                entry.Length = checked((int)(stream.Position - offset.Value));
                entry.SourcePath = _journalPath;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The offset stays null when opening the stream failed, since nothing was written,
                // so no rollback point is recorded.
                if (!_failedAppendOffset.HasValue)
                {
                    _failedAppendOffset = offset;
                }

                // Dropping the stream sends the next call through GetJournalStream, which reopens
                // the file and performs the truncation.
                DisposeJournalStream();
                error = ex;
                return false;
            }
        }

        internal bool TryRewriteSnapshot(IEnumerable<RecoverEntry> snapshot, Action<Stream, RecoverEntry> write, out Exception error)
        {
            error = null;
            long started = MeasureStage == null ? 0 : Stopwatch.GetTimestamp();
            try
            {
                // Opening first settles any pending rollback and fails early if the journal cannot
                // be opened, before the temporary file is built.
                GetJournalStream();
                Dictionary<string, (long, int)> index = new Dictionary<string, (long, int)>(StringComparer.Ordinal);
                // The temp stream is only needed for its writes and flush, and disposing it here
                // releases the file before it is moved.
                using (CreateSnapshotTempFile(snapshot, write, index))
                {
                }

                // The append handle is closed before the swap and reopened afterwards on the new
                // file, so later appends go to the rewritten journal.
                DisposeJournalStream();
                ReplaceJournal(_tempPath, _journalPath);
                SnapshotIndex = index;
                // A failed reopen is reported through error while the method still returns true,
                // because the rewrite has completed; _journalStream stays null and the next
                // GetJournalStream retries the open. CreateJournalStream wraps access errors as
                // IOException, so those are caught here too.
                try
                {
                    _journalStream = CreateJournalStream();
                }
                catch (IOException ex)
                {
                    error = ex;
                }

                if (started != 0)
                {
                    MeasureStage?.Invoke("wal.rewrite.total", Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private FileStream CreateSnapshotTempFile(IEnumerable<RecoverEntry> snapshot, Action<Stream, RecoverEntry> write, Dictionary<string, (long, int)> index)
        {
            NormalizeFileAttributes(_tempPath);
            // FileMode.Create truncates any .tmp file left from an earlier attempt.
            FileStream stream = new FileStream(_tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Delete, StreamBufferSize);
            try
            {
                WriteSnapshot(stream, snapshot, write, index);
                FlushJournal(stream, "wal.rewrite.fsync", MeasureStage);
                return stream;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }

        private void WriteSnapshot(Stream stream, IEnumerable<RecoverEntry> snapshot, Action<Stream, RecoverEntry> write, Dictionary<string, (long, int)> index)
        {
            foreach (RecoverEntry entry in snapshot)
            {
                long offset = stream.Position;
                write(stream, entry);
                // Add throws on a duplicate idempotency key, which aborts the whole rewrite before
                // the journal is replaced; an entry written from offset 0 to 120 is indexed as (0,
                // 120).
                index.Add(entry.Header.IdempotencyKey, (offset, checked((int)(stream.Position - offset))));
            }

            // The marker line is written after every entry and gets no index slot.
            byte[] marker = Encoding.UTF8.GetBytes("#snapshot-complete\n");
            stream.Write(marker);
        }

        /// <summary>
        /// Serializes straight into the buffer at its current Position through IBufferWriter,
        /// copying the encoder, indentation and depth limit from the serializer options, with
        /// writer validation skipped.
        /// </summary>
        private static void WriteJson<T>(JournalBuffer buffer, T value, JsonSerializerOptions options)
        {
            using Utf8JsonWriter writer = new Utf8JsonWriter((IBufferWriter<byte>)buffer, new JsonWriterOptions
            {
                Encoder = options.Encoder,
                Indented = options.WriteIndented,
                MaxDepth = options.MaxDepth,
                SkipValidation = true
            });
            JsonSerializer.Serialize(writer, value, options);
            writer.Flush();
        }

        private bool CompressPayload(PersistedDataBatch entry, JsonSerializerOptions options, string kind)
        {
            // The first FrameHeaderMaxBytes bytes of _payload are reserved, so the serialized body
            // is everything after them.
            Span<byte> payload = _payload.GetBuffer().AsSpan(FrameHeaderMaxBytes, (int)_payload.Length - FrameHeaderMaxBytes);
            // Payloads under 64 KiB, tombstones and stage-only batches are never compressed, which
            // is why the frame built below can leave IsDeleted and IsStageOnly at false.
            if (payload.Length < 65536 || entry.IsDeleted || entry.IsStageOnly)
            {
                return false;
            }

            long started = MeasureStage == null ? 0 : Stopwatch.GetTimestamp();
            // The output must fit in exactly half the input or compression is abandoned: a
            // 100,000-byte payload must compress into at most 50,000 bytes, at quality 1 with a
            // 22-bit window.
            byte[] rented = ArrayPool<byte>.Shared.Rent(payload.Length / 2);
            try
            {
                if (!BrotliEncoder.TryCompress(payload, rented.AsSpan(0, payload.Length / 2), out int written, 1, 22))
                {
                    return false;
                }

                // Writing starts after the reserved header area, which mirrors the layout of
                // _payload.
                _compressed.Position = FrameHeaderMaxBytes;
                WriteJson(_compressed, new CompressedRecoverFrame
                {
                    SchemaVersion = entry.SchemaVersion,
                    RecoverStage = entry.RecoverStage,
                    Sequence = entry.Sequence,
                    IdempotencyKey = entry.IdempotencyKey,
                    RetryCount = entry.RetryCount,
                    CaptureTime = entry.CaptureTime,
                    UncompressedLength = payload.Length,
                    Brotli = rented.AsMemory(0, written)
                }, options);
                // Compression is used only if the whole compressed frame, JSON text included, is
                // shorter than the uncompressed buffer.
                return _compressed.Length < _payload.Length;
            }
            catch (InvalidDataException)
            {
                return false;
            }
            finally
            {
                // The rented array goes back to the pool on every path, and by then serialization
                // has already copied the compressed bytes into _compressed.
                ArrayPool<byte>.Shared.Return(rented);
                if (started != 0)
                {
                    MeasureStage?.Invoke(kind + ".compress", Stopwatch.GetElapsedTime(started).TotalMilliseconds);
                }
            }
        }

        /// <summary>
        /// When the destination exists, File.Replace is used without a backup and ignoring metadata
        /// errors; otherwise the source file is simply moved.
        /// </summary>
        internal static void ReplaceJournal(string sourcePath, string destinationPath)
        {
            NormalizeFileAttributes(sourcePath);
            NormalizeFileAttributes(destinationPath);
            if (File.Exists(destinationPath))
            {
                File.Replace(sourcePath, destinationPath, null, true);
            }
            else
            {
                File.Move(sourcePath, destinationPath);
            }

            NormalizeFileAttributes(destinationPath);
        }

        private FileStream GetJournalStream()
        {
            FileStream stream = _journalStream ??= CreateJournalStream();
            // A pending rollback calls PreserveJournalEvidence, truncates the journal to the
            // failed append's start and flushes; if the file is not longer than that offset, there
            // is nothing to cut.
            if (_failedAppendOffset is long offset)
            {
                if (stream.Length > offset)
                {
                    PreserveJournalEvidence(_journalPath, MeasureStage);
                    stream.SetLength(offset);
                    FlushJournal(stream, "wal.rollback.fsync", MeasureStage);
                }

                _failedAppendOffset = null;
            }

            return stream;
        }

        private FileStream CreateJournalStream()
        {
            try
            {
                NormalizeFileAttributes(_journalPath);
                // The stream is write-only and shares read, write and delete so other readers and
                // deletes are not blocked, and it is positioned at the end for appends.
                FileStream stream = new FileStream(_journalPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, StreamBufferSize);
                stream.Seek(0, SeekOrigin.End);
                return stream;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new IOException("打开预写日志恢复文件失败。", ex);
            }
        }

        private void DisposeJournalStream()
        {
            // Disposal errors, such as a failing final flush, are swallowed, and the field is
            // cleared either way so the next call reopens the file.
            try
            {
                _journalStream?.Dispose();
            }
            catch (Exception)
            {
            }
            finally
            {
                _journalStream = null;
            }
        }

        public void Dispose()
        {
            DisposeJournalStream();
            _payload.Dispose();
            _compressed.Dispose();
        }

        /// <summary>
        /// A MemoryStream that also acts as an IBufferWriter: GetMemory temporarily extends Length
        /// to the capacity to expose free space, and Advance moves Position and trims Length back
        /// to it, so after each Advance the Length equals the written end.
        /// </summary>
        private sealed class JournalBuffer : MemoryStream, IBufferWriter<byte>
        {
            public void Advance(int count)
            {
                ArgumentOutOfRangeException.ThrowIfNegative(count, nameof(count));
                Check(count);
                if (count > Length - Position)
                {
                    throw new ArgumentOutOfRangeException(nameof(count));
                }

                Position += count;
                SetLength(Position);
            }

            public Memory<byte> GetMemory(int sizeHint = 0)
            {
                ArgumentOutOfRangeException.ThrowIfNegative(sizeHint, nameof(sizeHint));
                int required = Math.Max(256, sizeHint);
                Check(required);
                // Example: with Position 80 and no hint, required is 256, so an empty buffer grows
                // to 336 bytes and 256 writable bytes are returned; growth at least doubles and is
                // capped at 64 MiB.
                int end = checked((int)Position + required);
                if (end > Capacity)
                {
                    Capacity = (int)Math.Min(67108864L, Math.Max(end, (long)Capacity * 2L));
                }

                // Length is held one byte below 64 MiB, matching the limit that Check enforces.
                int length = Math.Min(Capacity, 67108863);
                SetLength(length);
                return GetBuffer().AsMemory((int)Position, length - (int)Position);
            }

            public Span<byte> GetSpan(int sizeHint = 0)
            {
                return GetMemory(sizeHint).Span;
            }

            private void Check(int count)
            {
                // Rejects any write that would take Position past 67,108,863 bytes by raising
                // InvalidDataException instead of growing the buffer.
                if (count > 67108863L - Position)
                {
                    throw new InvalidDataException("WAL 单帧超过 64 MiB 上限。");
                }
            }
        }
    }
}
