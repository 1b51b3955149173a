namespace TalriRia.Services.Email;

/// <summary>Keeps the code request that waits for its code across restarts.</summary>
public interface IEmailPendingStore
{
    EmailPending? Load();
    void Save(EmailPending pending);
    void Clear();
}
