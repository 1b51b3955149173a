namespace TalriRia.Services.ClientEnvironment;

/// <summary>The product ids the environment report may name (browsers, by their Windows ProgId).</summary>
public static class ProductCatalog
{
    private static readonly Dictionary<string, string> ProgIdPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ChromeHTML"] = "chrome", ["FirefoxURL"] = "firefox", ["MSEdgeHTM"] = "edge",
        ["YandexHTML"] = "yandex", ["OperaStable"] = "opera", ["BraveHTML"] = "brave",
    };

    public static bool IsKnownId(string id) => ProgIdPrefixes.ContainsValue(id);

    public static string? FromProgId(string? progId) =>
        progId == null ? null
            : ProgIdPrefixes.FirstOrDefault(p => progId.StartsWith(p.Key, StringComparison.OrdinalIgnoreCase)).Value;
}
