/*
 * Reduces a possibly null config to the three values the UI needs for the email feature.
 */
namespace TalriRia.Services.Email;

public sealed record EmailFeatureState(bool Enabled = false, bool Linked = false,
    string? EmailMasked = null);

public static class EmailFeature
{
    public static EmailFeatureState Resolve(EmailConfig? config)
    {
        // Runs before the enabled check, so the overrides are updated even for a disabled or null
        // config.
        EmailTextOverrides.Update(config);
        if (config is not { Enabled: true })
            return new EmailFeatureState();
        return new EmailFeatureState(true, config.Linked == true, config.EmailMasked);
    }
}
