/*
 * Reads journal files in two ways. ReadJournalTailLines decodes only the last maxBytes of a file
 * and yields its non-blank lines newest first. ReadJournalFrames scans a stream forward in chunks
 * and yields each newline-terminated frame with its byte offset and its length on disk. Both drop
 * a leading UTF-8 byte order mark and trailing carriage returns. The frame reader also reports an
 * unterminated tail separately from complete frames.
 */
#region

using System.Text;

#endregion

namespace WELBEZO.Boot.Services.Data.Stores;

internal sealed partial class DataStoreService
{
    private static IEnumerable<string> ReadJournalTailLines(string path, int maxBytes)
    {
        using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        if (stream.Length == 0)
        {
            yield break;
        }

        // Example: a 10,000-byte file with maxBytes 4096 gives length 4096 and start 5904, while a
        // 1,000-byte file is read whole from 0.
        int length = (int)Math.Min(stream.Length, maxBytes);
        long start = stream.Length - length;
        stream.Position = start;
        byte[] buffer = new byte[length];
        int read = stream.ReadAtLeast(buffer, buffer.Length, false);
        if (read == 0)
        {
            yield break;
        }

        string text = Encoding.UTF8.GetString(buffer, 0, read);
        int first = 0;
        // When reading starts mid-file, the text before the first newline is a partial line and
        // may hold a cut UTF-8 sequence, so it is skipped; if there is no newline at all, nothing
        // is yielded.
        if (start > 0)
        {
            first = text.IndexOf('\n', StringComparison.Ordinal);
            first = first < 0 ? text.Length : first + 1;
        }

        // Walks backwards from the end so lines come out newest first: for "a\nb\nc\n" read whole,
        // the empty piece after the last newline is skipped and then c, b, a are yielded.
        for (int end = text.Length; end > first;)
        {
            int newline = text.LastIndexOf('\n', end - 1, end - first);
            int lineStart = newline < 0 ? first : newline + 1;
            string line = text.Substring(lineStart, end - lineStart).TrimEnd('\r', '\n');
            // Only a line starting at offset 0 of a whole-file read can begin with the decoded
            // byte order mark.
            if (lineStart == 0 && line.Length > 0 && line[0] == '\ufeff')
            {
                line = line.Substring(1);
            }

            if (!string.IsNullOrWhiteSpace(line))
            {
                yield return line;
            }

            if (newline < 0)
            {
                break;
            }

            end = newline;
        }
    }

    /// <summary>
    /// Each tuple is (frame bytes, terminated, offset, length); the bytes point into a buffer that
    /// is reused for the next frame, so callers must consume them before advancing the enumerator.
    /// </summary>
    private static IEnumerable<(ReadOnlyMemory<byte>, bool, long, int)> ReadJournalFrames(Stream stream, int limit)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        byte[] buffer = new byte[Math.Min(RecordCompressCacheMaxCount, limit)];
        using MemoryStream line = new MemoryStream();
        bool firstLine = true;
        long offset = stream.Position;
        int read;
        while ((read = stream.Read(buffer)) > 0)
        {
            int position = 0;
            while (position < read)
            {
                int newline = Array.IndexOf(buffer, (byte)'\n', position, read - position);
                int count = (newline < 0 ? read : newline) - position;
                // The limit applies to a frame's bytes without its newline, and it is checked
                // before each append so the accumulator never grows past it.
                if (line.Length + count > limit)
                {
                    throw new InvalidDataException("WAL 单帧长度超过读取上限。");
                }

                line.Write(buffer, position, count);
                position += count + (newline >= 0 ? 1 : 0);
                if (newline < 0)
                {
                    break;
                }

                // Example: "ab\r\n" stores "ab\r", end trims to 2, and frameLength counts the
                // carriage return and newline to give 4, so the next offset matches the file
                // exactly.
                byte[] data = line.GetBuffer();
                int end = checked((int)line.Length);
                while (end > 0 && data[end - 1] == (byte)'\r')
                {
                    end--;
                }

                int begin = 0;
                // Byte order marks are stripped only from the first frame and only from the
                // returned slice; frameLength still counts them.
                while (firstLine && end - begin >= 3 && data[begin] == 0xEF && data[begin + 1] == 0xBB && data[begin + 2] == 0xBF)
                {
                    begin += 3;
                }

                JournalEncoding.GetCharCount(data.AsSpan(begin, end - begin));
                int frameLength = checked((int)line.Length + 1);
                yield return (new ReadOnlyMemory<byte>(data, begin, end - begin), true, offset, frameLength);
                offset += frameLength;
                firstLine = false;
                line.SetLength(0);
            }
        }

        // Trailing bytes with no newline are reported as an empty, unterminated frame that carries
        // only their offset and byte count.
        if (line.Length > 0)
        {
            yield return (ReadOnlyMemory<byte>.Empty, false, offset, checked((int)line.Length));
        }
    }
}
