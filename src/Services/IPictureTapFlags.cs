namespace TalriRia.Services;

/// <summary>Boolean flags behind PictureTapStore.</summary>
public interface IPictureTapFlags
{
    bool Get(string key);
    void Put(Dictionary<string, bool> values);
}
