/*
 * Tracks one launch config at a time: which id has been decided and which is being checked now.
 * TryBegin claims an id. Done releases the busy mark. Retry and NewLaunch allow the same id to be
 * checked again.
 */
namespace TalriRia.Services;

/// <summary>Учёт проверок конфига лаунч-страницы: какой конфиг уже решали и какой проверяется сейчас.</summary>
public sealed class LaunchDecision {
    /// <summary>Конфиг с этим id уже решали — второй не запускаем.</summary>
    public string? CheckedId { get; private set; }

    /// <summary>Проверка этого конфига сейчас идёт.</summary>
    public string? BusyId { get; private set; }

    /// <summary>Отмечает конфиг как занятый проверкой. false — этот конфиг уже решали —
    /// дополнительной проверки не запускаем.</summary>
    public bool TryBegin(string id) {
        // A different id overwrites both fields, so only the latest config is tracked.
        if (CheckedId == id) {
            return false;
        }
        CheckedId = id;
        BusyId = id;
        return true;
    }

    /// <summary>Результат проверки ещё относится к текущему конфигу.</summary>
    public bool IsCurrent(string id) => CheckedId == id;

    public void Done(string id) {
        if (BusyId == id) {
            BusyId = null;
        }
    }

    /// <summary>«Попробовать ещё раз» — позволяем проверить тот же конфиг заново.</summary>
    public void Retry(string id) {
        if (BusyId == id) {
            BusyId = null;
        }
        if (CheckedId == id) {
            CheckedId = null;
        }
    }

    /// <summary>Новый запуск сеанса: если проверка сейчас не идёт, решение сбрасываем и тот же конфиг можно
    /// проверить заново.</summary>
    public void NewLaunch() {
        // While a check is running, CheckedId stays set so the same config is not started a second
        // time.
        if (BusyId is null) {
            CheckedId = null;
        }
    }

    /// <summary>Полный сброс.</summary>
    public void Reset() {
        CheckedId = null;
        BusyId = null;
    }
}
