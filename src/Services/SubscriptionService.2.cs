/*
 * Forwards subscription cancellation to the injected VpnApiClient and logs both the call and its
 * result. The reply is converted into a CancelSubscriptionResponse carrying the same Result, Title
 * and Message. Any exception is logged and turned into null, so callers check for null instead of
 * catching. Disposal only logs and sets a flag; the client passed in is not disposed here.
 */
using TalriRia.Services.VpnApi;

namespace TalriRia.Services;

// SubscriptionService для работы с cancel-subscription API (только REST)
public class SubscriptionService : IDisposable
{
    private readonly VpnApiClient _apiClient;
    private bool _disposed;

    public SubscriptionService(VpnApiClient apiClient)
    {
        // A null client fails at construction rather than at the first call.
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        FileLogger.Instance.LogInfo("SubscriptionService", "Initialized");
    }

    /// <summary>
    /// Отмена подписки через /cancel_sub_api. При ошибке возвращает null.
    /// </summary>
    public async Task<CancelSubscriptionResponse?> CancelSubscriptionAsync()
    {
        try
        {
            FileLogger.Instance.LogInfo("SubscriptionService", "Calling /cancel_sub_api via VpnApiClient");
            var response = await _apiClient.CancelSubscriptionAsync();
            FileLogger.Instance.LogInfo("SubscriptionService", $"Cancel subscription response: result={response.Result}");

            // Copies the three fields into a new CancelSubscriptionResponse rather than returning
            // the object VpnApiClient produced.
            return new CancelSubscriptionResponse
            {
                Result = response.Result,
                Title = response.Title,
                Message = response.Message
            };
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("SubscriptionService", "Failed to call /cancel_sub_api", ex);
            return null;
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Guarded by _disposed, so repeated calls do nothing; the finalizer passes false and skips the
    /// log line.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            FileLogger.Instance.LogInfo("SubscriptionService", "Disposing");
        }

        _disposed = true;
    }

    ~SubscriptionService()
    {
        Dispose(false);
    }
}
