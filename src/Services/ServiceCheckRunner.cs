namespace TalriRia.Services;

/// <summary>
/// Прогон полного теста: проверяет каждый узел списка параллельно и по мере готовности
/// сообщает результат, не дожидаясь окончания проверки всего списка.
/// </summary>
public static class ServiceCheckRunner
{
    public static async Task RunAsync(IReadOnlyList<ServiceCheckItem> items,
                                      IServiceProbe probe,
                                      Action<ServiceCheckItem, ServiceCheckVerdict> onResult,
                                      CancellationToken cancellationToken = default,
                                      double timeout = 5d,
                                      double slowAfter = 1.5)
    {
        // Select is lazy. ToList below starts every probe at once with no concurrency limit.
        var tasks = items.Select(async item =>
        {
            ServiceCheckVerdict verdict;
            // A throwing probe counts as Down, so one item cannot fault WhenAll.
            try { verdict = await probe.CheckAsync(item.Url, timeout, slowAfter, cancellationToken).ConfigureAwait(false); }
            catch { verdict = ServiceCheckVerdict.Down; }
            // After cancellation, results are dropped, so only some items may be reported.
            // onResult can be called from several tasks at the same time.
            if (!cancellationToken.IsCancellationRequested) onResult(item, verdict);
        });
        await Task.WhenAll(tasks.ToList()).ConfigureAwait(false);
    }
}
