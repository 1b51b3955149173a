/*
 * Wraps the API client's call that turns off auto-renewal in two forms, each catching every
 * exception from the call. One returns a copy of the response, or null on failure. The other sorts
 * the result into done, server refusal with title and message, or network failure. Both log the
 * call and its result. Disposal only logs and sets a flag; the API client passed in is not
 * disposed here.
 */
using System;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TalriRia.Services
{
    public class SubscriptionService : IDisposable
    {
        private readonly VpnApi.VpnApiClient _apiClient;
        private bool _disposed;

        public SubscriptionService(VpnApi.VpnApiClient apiClient)
        {
            // A null client is rejected at construction, so later calls need no null check.
            _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
            FileLogger.Instance.LogInfo("SubscriptionService", "Initialized");
        }

        // ---- Отмена автопродления ----
        // Запрос /cancel_sub_api через VpnApiClient; при ошибке возвращается null.

        public async Task<CancelSubscriptionResponse?> CancelSubscriptionAsync()
        {
            try
            {
                FileLogger.Instance.LogInfo("SubscriptionService", "Calling /cancel_sub_api via VpnApiClient");
                var api = await _apiClient.CancelSubscriptionAsync();
                FileLogger.Instance.LogInfo("SubscriptionService",
                    $"Cancel subscription response: result={api.Result}");
                // Only Result, Title and Message are copied into the local response type.
                return new CancelSubscriptionResponse
                {
                    Result = api.Result,
                    Title = api.Title,
                    Message = api.Message,
                };
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("SubscriptionService",
                    $"Failed to call /cancel_sub_api", ex);
                // Null means an exception occurred; a server refusal still returns a response
                // object with its Result.
                return null;
            }
        }

        // Исход запроса отмены автопродления: успех, отказ сервера с текстом
        // (Title/Message) или ошибка сети.
        public async Task<CancelSubscriptionOutcome> CancelSubscriptionOutcomeAsync()
        {
            try
            {
                FileLogger.Instance.LogInfo("SubscriptionService", "Calling /cancel_sub_api via VpnApiClient");
                var api = await _apiClient.CancelSubscriptionAsync();
                FileLogger.Instance.LogInfo("SubscriptionService",
                    $"Cancel subscription response: result={api.Result}");
                // Only Result == 1 counts as done. Any other value becomes a server refusal
                // carrying the response's Title and Message.
                return api.Result == 1
                    ? CancelSubscriptionOutcome.Done()
                    : CancelSubscriptionOutcome.Server(api.Title, api.Message);
            }
            catch (VpnApi.ApiException ex)
            {
                FileLogger.Instance.LogError("SubscriptionService",
                    $"Failed to call /cancel_sub_api", ex);
                // API errors are split by IsNetworkError: network ones lose their texts, and
                // others keep Title and ApiMessage.
                return ex.IsNetworkError()
                    ? CancelSubscriptionOutcome.Network()
                    : CancelSubscriptionOutcome.Server(ex.Title, ex.ApiMessage);
            }
            catch (Exception ex) when (ex is HttpRequestException
                                       || ex is TaskCanceledException
                                       || ex is SocketException
                                       || ex is TimeoutException)
            {
                FileLogger.Instance.LogError("SubscriptionService",
                    $"Failed to call /cancel_sub_api (network)", ex);
                return CancelSubscriptionOutcome.Network();
            }
            catch (Exception ex)
            {
                FileLogger.Instance.LogError("SubscriptionService",
                    $"Failed to call /cancel_sub_api", ex);
                // Any other failure is reported as a server refusal with null Title and Message.
                return CancelSubscriptionOutcome.Server(null, null);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag lets the log call run only from Dispose, not from the finalizer,
        /// where other managed objects may already be finalized.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
                FileLogger.Instance.LogInfo("SubscriptionService", "Disposing");

            _disposed = true;
        }

        /// <summary>
        /// Runs only if Dispose was never called, because Dispose suppresses finalization.
        /// </summary>
        ~SubscriptionService()
        {
            Dispose(false);
        }
    }
}
