using System.Reflection;
using System.Text;
using System.Text.Json;
using TalriRia.Services.Avatar;
using TalriRia.Services.Security;

namespace TalriRia.Services.VpnApi;

public partial class VpnApiClient
{
    /// <summary>
    /// Signed POST shared by the avatar endpoints, in the form of the other signed calls. The
    /// status and body are interpreted by AvatarHttp; a transport failure gives null.
    /// </summary>
    private async Task<AvatarResponse?> PostAvatarAsync(string name, Dictionary<string, object> extra, CancellationToken ct)
    {
        string? url = null;
        try
        {
            url = await DynamicDomainManager.Instance.GetEndpointUrlAsync(name);
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var fields = new Dictionary<string, object>
            {
                ["vendor_id"] = _crypto.EncodeDeviceData(_hwIdService.GetVendorId(), _config.AESKey),
                ["version_info"] = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "1.0.0"
            };
            foreach (var f in extra) fields[f.Key] = f.Value;
            var bodyJson = JsonSerializer.Serialize(fields);

            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
            var nonce = _crypto.GenerateNonce();
            using var http = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(bodyJson, Encoding.UTF8, "application/json")
            };
            http.Headers.Add(RequestHelper.GetHeader(1), _crypto.ComputeAuth(bodyJson, timestamp, nonce, _config.SecretKey));
            http.Headers.Add(RequestHelper.GetHeader(2), timestamp);
            http.Headers.Add(RequestHelper.GetHeader(3), nonce);
            http.Headers.Add(RequestHelper.GetHeader(4), "TalriRia-Windows/1.0");

            using var response = await _httpClient.SendAsync(http, ct);
            _config.DomainManager.OnApiSuccess(url);
            var raw = Encoding.UTF8.GetString(await response.Content.ReadAsByteArrayAsync(ct));
            _logger.LogInfo("VpnApiClient", $"/{name}: http={(int)response.StatusCode} reply={raw.Length}B");
            return AvatarHttp.Interpret((int)response.StatusCode, raw);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            if (url != null && !ct.IsCancellationRequested)
                _config.DomainManager.OnApiFailure(url, ex is OperationCanceledException ? "timeout" : "connect");
            _logger.LogWarning("VpnApiClient", $"/{name}: network failure ({ex.GetType().Name})");
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError("VpnApiClient", $"/{name}: unexpected failure", ex);
            return null;
        }
    }
}
