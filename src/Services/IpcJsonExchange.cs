/*
 * Sends one prepared request over an already-open stream, flushes it, reads a single
 * newline-terminated reply through IpcJsonResponseReader and deserializes it as T with the
 * caller's options. Any failure on that path, cancellation included, first runs the caller's
 * discard callback and then rethrows the original exception unchanged.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TalriRia.Services;

/// <summary>Exchange one request with an IPC peer and decode its one-line JSON response.
/// A transport or decode failure discards only this already-open connection.</summary>
public static class IpcJsonExchange
{
    public static async Task<T?> ExchangeAsync<T>(
        Stream stream,
        ReadOnlyMemory<byte> request,
        JsonSerializerOptions options,
        Action discardConnection,
        CancellationToken cancellationToken,
        int maxResponseBytes = IpcJsonResponseReader.MaxResponseBytes)
    {
        try
        {
            await stream.WriteAsync(request, cancellationToken)
                .ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            string response = await IpcJsonResponseReader.ReadAsync(
                    stream, cancellationToken, maxResponseBytes)
                .ConfigureAwait(false);
            return JsonSerializer.Deserialize<T>(response, options);
        }
        catch
        {
            // The callback runs before the rethrow, so the caller drops this connection even
            // though the exception still escapes.
            discardConnection();
            throw;
        }
    }
}
