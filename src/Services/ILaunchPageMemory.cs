namespace TalriRia.Services;

/// <summary>Show history of launch pages: when each may show next and how often it was shown.</summary>
public interface ILaunchPageMemory
{
    IReadOnlyDictionary<string, double> ShownAt();
    IReadOnlyDictionary<string, int> ShownCount();
    void Save(Dictionary<string, double> shownAt, Dictionary<string, int> shownCount);
}
