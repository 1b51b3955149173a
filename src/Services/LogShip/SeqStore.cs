using System.Text.Json;

namespace TalriRia.Services.LogShip;

/// <summary>Persisted cursor. Get returns def when absent.</summary>
public interface ISeqStore
{
    long Get(string key, long def);
    void Put(string key, long value);
}

public sealed class MemorySeqStore : ISeqStore
{
    private readonly Dictionary<string, long> _m = new();
    /// <summary>
    /// The lock guards the dictionary against concurrent Get and Put.
    /// </summary>
    public long Get(string key, long def) { lock (_m) return _m.TryGetValue(key, out var v) ? v : def; }
    public void Put(string key, long value) { lock (_m) _m[key] = value; }
}

/// <summary>JSON file store; Put writes temp+rename. Root is shared; an optional key prefix
/// scopes a logical cursor without a parallel root that would alias the same file.
/// Corrupt → rebuild from empty.</summary>
public sealed class FileSeqStore : ISeqStore
{
    private readonly string _path;
    private readonly string _prefix;
    private readonly FileSeqStore? _root;
    private Dictionary<string, long>? _m;
    private readonly object _lock = new();
    public FileSeqStore(string path) { _path = path; _prefix = ""; }
    private FileSeqStore(FileSeqStore root, string prefix) { _root = root; _path = root._path; _prefix = prefix; }
    /// <summary>A view over this store's root with key-prefix p; prefixes don't chain.</summary>
    public FileSeqStore WithPrefix(string prefix) => new(_root ?? this, prefix);
    public long Get(string key, long def)
    {
        // A prefixed view forwards to the root, so all views share one dictionary, lock and file.
        if (_root != null) return _root.Get(_prefix + key, def);
        lock (_lock) { Load(); return _m!.TryGetValue(key, out var v) ? v : def; }
    }
    public void Put(string key, long value)
    {
        if (_root != null) { _root.Put(_prefix + key, value); return; }
        lock (_lock)
        {
            Load();
            // An unchanged value skips the file rewrite.
            if (_m!.TryGetValue(key, out var cur) && cur == value) return;
            // Memory updates even if the write below fails, so this run keeps the new value while
            // the next run may read an older one.
            _m[key] = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Writing a temp file and moving it over the target means a reader sees the old or
                // the new whole file, never a partial write.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(_m));
                File.Move(tmp, _path, overwrite: true);
            }
            catch { /* best-effort: cursor may rewind → server dedup */ }
        }
    }
    private void Load()
    {
        // Loaded once; later changes to the file by others are not picked up.
        if (_m != null) return;
        // A missing file, unreadable or corrupt JSON, or a JSON null all start from an empty map.
        try { _m = File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(_path)) : null; }
        catch { _m = null; }
        _m ??= new Dictionary<string, long>();
    }
}
