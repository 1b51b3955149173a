namespace TalriRia.Services;

/// <summary>
/// Результат проверки монитора: уровень, заголовок и подробности для Details и UI.
/// </summary>
public sealed record MonitorHealth(MonitorHealthLevel Level, string Title, string Detail);
