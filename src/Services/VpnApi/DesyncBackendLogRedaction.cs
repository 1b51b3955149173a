using System.Text.Json.Nodes;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Makes a raw /main reply safe for the log: the VPN key, the DPI-bypass profile and the
    /// support link are replaced by a marker. Text that is not JSON is cut to 200 characters.
    /// </summary>
    public static class DesyncBackendLogRedaction
    {
        private static readonly HashSet<string> Secret = new(StringComparer.OrdinalIgnoreCase)
            { "key_data", "keyData", "desync", "support_link_api" };

        public static string Redact(string? raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            try
            {
                var node = JsonNode.Parse(raw);
                Walk(node);
                return node?.ToJsonString() ?? "";
            }
            catch
            {
                return raw.Length > 200 ? raw[..200] + "…" : raw;
            }
        }

        private static void Walk(JsonNode? node)
        {
            if (node is JsonObject o)
            {
                foreach (var key in o.Select(p => p.Key).ToList())
                {
                    if (Secret.Contains(key) && o[key] != null) o[key] = "[redacted]";
                    else Walk(o[key]);
                }
            }
            else if (node is JsonArray a)
            {
                foreach (var item in a) Walk(item);
            }
        }
    }
}
