using System;
using System.Threading.Tasks;
using TalriRia.Services.Email;

namespace TalriRia.Services.VpnApi;

/// <summary>
/// IEmailLinkRepository поверх /api/androidnative/email/*. DI-обёртка
/// как ApiPurchaseApi — managed-клиент берётся ТОЛЬКО в момент вызова
/// (ссылка обновляется после каждого логина), ни на что своего не
/// создавая.
/// </summary>
public sealed class ApiEmailLinkRepository : IEmailLinkRepository
{
    private readonly Func<VpnApiClient> _client;

    public ApiEmailLinkRepository(Func<VpnApiClient> client)
    {
        _client = client;
    }

    /// <summary>
    /// The client is fetched per call, never stored. With no client, the result is
    /// EmailApiResult.Network() instead of null, so "not signed in" looks the same to callers as an
    /// unreachable server.
    /// </summary>
    public Task<EmailApiResult<EmailStartResponse>> StartAsync(string email, EmailPurpose purpose)
        => _client()?.EmailStartAsync(email, purpose) ?? Task.FromResult(EmailApiResult<EmailStartResponse>.Network());

    public Task<EmailApiResult<EmailConfirmResponse>> ConfirmAsync(string email, string code, EmailPurpose purpose, bool noCode = false)
        => _client()?.EmailConfirmAsync(email, code, purpose, noCode) ?? Task.FromResult(EmailApiResult<EmailConfirmResponse>.Network());

    /// <summary>
    /// This uses the same fallback, so a missing client never throws here.
    /// </summary>
    public Task<EmailApiResult<EmailClaimResponse>> ClaimAsync(string restoreToken, string subId)
        => _client()?.EmailClaimAsync(restoreToken, subId) ?? Task.FromResult(EmailApiResult<EmailClaimResponse>.Network());
}
