/*
 * Reads one newline-terminated UTF-8 line in 4 KiB chunks and enforces a byte limit. It rejects
 * empty lines, non-whitespace after the newline within the same read, and malformed UTF-8. The
 * pooled buffer is cleared when it is returned.
 */
using System.Buffers;
using System.IO;
using System.Text;

namespace TalriRia.Services;

public static class IpcJsonResponseReader
{
    public const int MaxResponseBytes = 4 * 1024 * 1024;
    /// <summary>
    /// Invalid byte sequences throw instead of being decoded as replacement characters.
    /// </summary>
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    public static async System.Threading.Tasks.Task<string> ReadAsync(
        Stream stream,
        System.Threading.CancellationToken cancellationToken,
        int maxBytes = MaxResponseBytes)
    {
        if (maxBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));

        // Rent may hand back a larger array, so both reads and the newline search are limited to
        // 4096 bytes and to count.
        var buffer = ArrayPool<byte>.Shared.Rent(4 * 1024);
        using var line = new MemoryStream();
        try
        {
            while (true)
            {
                int count = await stream.ReadAsync(buffer.AsMemory(0, 4 * 1024), cancellationToken)
                    .ConfigureAwait(false);
                if (count == 0)
                    throw new EndOfStreamException("IPC response ended before its line delimiter.");
                int lineEnd = Array.IndexOf(buffer, (byte)'\n', 0, count);
                int payloadCount = lineEnd >= 0 ? lineEnd : count;
                // The limit is checked before copying, so the line never exceeds maxBytes, and a
                // '\r' before the newline counts toward it.
                if (line.Length + payloadCount > maxBytes)
                    throw new InvalidDataException("IPC response exceeds the byte limit.");
                line.Write(buffer, 0, payloadCount);
                if (lineEnd < 0)
                    continue;

                // Scan only the complete read containing the delimiter.
                for (int i = lineEnd + 1; i < count; i++)
                {
                    // Only the rest of this read is checked, because nothing is read after the
                    // newline.
                    byte value = buffer[i];
                    if (value is not (byte)' ' and not (byte)'\t' and not (byte)'\r' and not (byte)'\n')
                        throw new InvalidDataException("Unexpected trailing IPC response data.");
                }
                if (line.Length == 0)
                    throw new InvalidDataException("Empty IPC response line.");
                // The length fits in an int because it is at most maxBytes; the '\r' of a CRLF
                // ending is trimmed after decoding.
                return StrictUtf8.GetString(line.GetBuffer(), 0, checked((int)line.Length))
                    .TrimEnd('\r');
            }
        }
        finally
        {
            // Clearing wipes the response bytes before the buffer goes back to the shared pool.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }
}
