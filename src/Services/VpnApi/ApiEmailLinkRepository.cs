/*
 * Routes email start, confirm and claim requests to the VpnApiClient resolved at call time. When
 * the factory yields no client, each method returns an already completed EmailApiResult built by
 * Network(), so callers see a network failure rather than a null or an exception.
 */
using TalriRia.Services.Email;

namespace TalriRia.Services.VpnApi;

/// <summary>
/// Репозиторий перепривязки поверх эндпоинтов VPN-API (email-start / email-confirm /
/// email-claim); без клиента возвращает сетевую ошибку.
/// </summary>
public sealed class ApiEmailLinkRepository : IEmailLinkRepository
{
    private readonly Func<VpnApiClient?> _client;
    public ApiEmailLinkRepository(Func<VpnApiClient?> client) => _client = client;

    public Task<EmailApiResult<EmailStartResponse>> StartAsync(string email, EmailPurpose purpose)
        => _client() is { } c
            ? c.EmailStartAsync(email, purpose)
            : Task.FromResult(EmailApiResult<EmailStartResponse>.Network());

    /// <summary>
    /// noCode is passed through unchanged to EmailConfirmAsync; its default of false applies only
    /// when a caller omits it.
    /// </summary>
    public Task<EmailApiResult<EmailConfirmResponse>> ConfirmAsync(string email, string code, EmailPurpose purpose, bool noCode = false)
        => _client() is { } c
            ? c.EmailConfirmAsync(email, code, purpose, noCode)
            : Task.FromResult(EmailApiResult<EmailConfirmResponse>.Network());

    public Task<EmailApiResult<EmailClaimResponse>> ClaimAsync(string restoreToken, string subId)
        => _client() is { } c
            ? c.EmailClaimAsync(restoreToken, subId)
            : Task.FromResult(EmailApiResult<EmailClaimResponse>.Network());
}
