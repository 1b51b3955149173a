using TalriRia.Services.Security;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Chooses the API domain. <c>TALRIRIA_API_URL</c> (environment) replaces the default domain
    /// from SytaRo; endpoint URL = domain + API path (SytaRo string 1) + endpoint name.
    /// Success and failure reports only count consecutive failures for the log.
    /// </summary>
    public sealed class DynamicDomainManager
    {
        public static DynamicDomainManager Instance { get; } = new();

        private readonly object _lock = new();
        private int _failures;

        public Task<string> GetCurrentDomainAsync()
        {
            var overrideUrl = Environment.GetEnvironmentVariable("TALRIRIA_API_URL");
            return Task.FromResult(!string.IsNullOrEmpty(overrideUrl)
                ? overrideUrl.TrimEnd('/')
                : SytaRo.GetString(SytaRo.STR_DEFAULT_DOMAIN));
        }

        /// <summary>
        /// The one exception to the https-only msi_url: a local backend stand-in. Http passes only for a
        /// loopback host that is the very address TALRIRIA_API_URL names, itself http on loopback.
        /// Every other host still needs https.
        /// </summary>
        public static bool IsLocalStandInHttp(Uri uri) =>
            uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback
            && Uri.TryCreate(Environment.GetEnvironmentVariable("TALRIRIA_API_URL"), UriKind.Absolute, out var api)
            && api.Scheme == Uri.UriSchemeHttp && api.IsLoopback
            && string.Equals(api.Authority, uri.Authority, StringComparison.OrdinalIgnoreCase);

        public async Task<string> GetEndpointUrlAsync(string name) =>
            await GetCurrentDomainAsync() + SytaRo.GetString(SytaRo.STR_API_PATH) + name;

        public Task<string> GetMainEndpointAsync() => GetEndpointUrlAsync("main");
        public Task<string> GetServiceListsEndpointAsync() => GetEndpointUrlAsync("service_lists");
        public Task<string> GetKeyEndpointAsync() => GetEndpointUrlAsync("getkey");
        public Task<string> GetChangeServerEndpointAsync() => GetEndpointUrlAsync("change_server");
        public Task<string> GetCancelSubscriptionEndpointAsync() => GetEndpointUrlAsync("cancel_sub_api");
        public Task<string> GetCheckAppVersionEndpointAsync() => GetEndpointUrlAsync("check_app_version");
        public Task<string> GetStOpenEndpointAsync() => GetEndpointUrlAsync("st_open");
        public Task<string> GetGeoipEndpointAsync() => GetEndpointUrlAsync("geoip");
        public Task<string> GetEmailStartEndpointAsync() => GetEndpointUrlAsync("email_start");
        public Task<string> GetEmailConfirmEndpointAsync() => GetEndpointUrlAsync("email_confirm");
        public Task<string> GetEmailClaimEndpointAsync() => GetEndpointUrlAsync("email_claim");

        public void OnApiSuccess(string? url)
        {
            lock (_lock) _failures = 0;
        }

        /// <summary><paramref name="layer"/>: tls | dns | connect | timeout.</summary>
        public void OnApiFailure(string? url, string layer)
        {
            int n;
            lock (_lock) n = ++_failures;
            FileLogger.Instance.LogWarning("DynamicDomainManager", $"API failure #{n} ({layer})");
        }
    }
}
