namespace TalriRia.Services;

/// <summary>Checks one service address for the service check.</summary>
public interface IServiceProbe
{
    Task<ServiceCheckVerdict> CheckAsync(Uri url, double timeout, double slowAfter, CancellationToken cancellationToken);
}
