namespace TalriRia.Services.Email;

/// <summary>String key-value storage of the e-mail feature; a null value removes the key.</summary>
public interface IEmailKeyValueStore
{
    string? Get(string key);
    void Set(string key, string? value);
}
