namespace TalriRia.Services.Email;

/// <summary>The e-mail endpoints (email_start / email_confirm / email_claim) as EmailLinkFlow uses them.</summary>
public interface IEmailLinkRepository
{
    Task<EmailApiResult<EmailStartResponse>> StartAsync(string email, EmailPurpose purpose);
    Task<EmailApiResult<EmailConfirmResponse>> ConfirmAsync(string email, string code, EmailPurpose purpose, bool noCode = false);
    Task<EmailApiResult<EmailClaimResponse>> ClaimAsync(string restoreToken, string subId);
}
