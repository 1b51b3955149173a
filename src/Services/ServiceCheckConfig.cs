namespace TalriRia.Services;

/// <summary>
/// Raw service-check config from /main (<c>service_check</c>); read and written by
/// ServiceCheckConfigSafeConverter, resolved by ServiceCheckRule. Null = not sent.
/// </summary>
public sealed class ServiceCheckConfig {
    public bool? Enabled { get; set; }
    public string? Title { get; set; }
    public int? SlowMs { get; set; }
    public int? TimeoutMs { get; set; }
    public bool? SortFailedFirst { get; set; }
    public int? CacheS { get; set; }
    public int? CooldownS { get; set; }
    public string? EntryStyle { get; set; }
    public string? Footer { get; set; }
    public Dictionary<string, string>? Texts { get; set; }
    public List<Item>? Items { get; set; }

    public sealed class Item {
        public string? Id { get; set; }
        public string? Title { get; set; }
        public string? Url { get; set; }
        public string? Icon { get; set; }
        public string? Group { get; set; }
        public bool? Local { get; set; }
        public bool? Mark { get; set; }
    }
}
