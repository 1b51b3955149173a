/*
 * Accumulates pooled 4096-byte reads into a memory stream up to the first newline, enforcing a
 * byte cap and allowing only whitespace after the newline within that read. The line must be
 * non-empty and strict UTF-8, and a trailing carriage return is trimmed so CRLF and LF replies
 * decode alike.
 */
using System;
using System.Buffers;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRia.Services;

/// <summary>
/// Reads exactly one non-empty newline-terminated JSON response from an IPC stream.
/// </summary>
public static class IpcJsonResponseReader
{
    /// <summary>Complete-response cap with headroom for a large selection list.</summary>
    public const int MaxResponseBytes = 4 * 1024 * 1024;
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public static async Task<string> ReadAsync(
        Stream stream,
        CancellationToken cancellationToken,
        int maxBytes = MaxResponseBytes)
    {
        if (maxBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maxBytes));
        byte[] buffer = ArrayPool<byte>.Shared.Rent(4096);
        try
        {
            using var line = new MemoryStream();
            while (true)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(0, 4096),
                    cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    throw new EndOfStreamException(
                        "IPC response ended before its line delimiter.");
                int newline = Array.IndexOf(buffer, (byte)'\n', 0, read);
                int count = newline < 0 ? read : newline;
                // The cap covers only payload bytes before the newline: with maxBytes 10 and 8
                // bytes stored, a further 3-byte chunk without a newline fails, while a 3-byte
                // chunk ending in a newline passes because its count is 2.
                if (line.Length + count > maxBytes)
                    throw new InvalidDataException("IPC response exceeds the byte limit.");
                line.Write(buffer, 0, count);
                if (newline >= 0)
                {
                    // Bytes after the delimiter in this read may only be tab, newline, CR or
                    // space, and anything else is rejected rather than left unread.
                    for (int i = newline + 1; i < read; i++)
                    {
                        byte b = buffer[i];
                        if (b is not (9 or 10 or 13 or 32))
                            throw new InvalidDataException("Unexpected trailing IPC response data.");
                    }
                    break;
                }
            }
            if (line.Length == 0)
                throw new InvalidDataException("Empty IPC response line.");
            return StrictUtf8.GetString(line.GetBuffer(), 0,
                (int)line.Length).TrimEnd('\r');
        }
        finally
        {
            // Clearing on return keeps response bytes out of the shared pool.
            ArrayPool<byte>.Shared.Return(buffer, clearArray: true);
        }
    }
}
