/*
 * Sends one request, reads one newline-terminated JSON reply and deserializes it. On any failure
 * it calls the caller's discard callback and then rethrows.
 */
using System.IO;
using System.Text.Json;

namespace TalriRia.Services;

public static class IpcJsonExchange
{
    public static async System.Threading.Tasks.Task<T?> ExchangeAsync<T>(
        Stream stream,
        ReadOnlyMemory<byte> request,
        JsonSerializerOptions options,
        Action discardConnection,
        System.Threading.CancellationToken cancellationToken,
        int maxResponseBytes = IpcJsonResponseReader.MaxResponseBytes)
    {
        try
        {
            await stream.WriteAsync(request, cancellationToken).ConfigureAwait(false);
            // Flushing makes sure buffered request bytes are sent before the read waits for a
            // reply.
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            var json = await IpcJsonResponseReader.ReadAsync(stream, cancellationToken, maxResponseBytes)
                .ConfigureAwait(false);
            return JsonSerializer.Deserialize<T>(json, options);
        }
        catch
        {
            // Cancellation, I/O and JSON errors all end here; the stream may be partway through a
            // message, so the connection is dropped before the error is rethrown.
            discardConnection();
            throw;
        }
    }
}
