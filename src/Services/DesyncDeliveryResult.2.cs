namespace TalriRia.Services
{
    /// <summary>
    /// Результат атомарного apply desync-профиля.
    /// - NewKey: сервер прислал новый desync-профиль
    /// - RemovedFlag: отключили
    /// - RemovedProfile: удалили профиль
    /// - ActiveChanged: пользователь перешёл на другой VPN ключ
    /// - NoChange: ничего не изменилось
    /// </summary>
    public enum DesyncDeliveryKind
    {
        NoChange,
        NewKey,
        RemovedFlag,
        RemovedProfile,
        ActiveChanged
    }

    public sealed record DesyncDeliveryResult(
        DesyncDeliveryKind Kind,
        long Revision = 0,
        bool Enabled = false,
        bool Active = false);
}
