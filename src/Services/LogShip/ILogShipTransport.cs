namespace TalriRia.Services.LogShip
{
    /// <summary>Sends one signed log batch; null when the network failed.</summary>
    public interface ILogShipTransport
    {
        Task<LogHttpReply?> PostAsync(string path, IReadOnlyDictionary<string, object> fields, CancellationToken ct);
    }
}
