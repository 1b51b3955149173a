using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalriRia.Models;

/// <summary>
/// Конфигурация маршрутизации, полученная с сервера
/// </summary>
public class RoutingConfig
{
    /// <summary>
    /// Включена ли функция маршрутизации
    /// </summary>
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;
    
    /// <summary>
    /// Список разрешённых режимов маршрутизации
    /// </summary>
    [JsonPropertyName("allowed_modes")]
    public List<int> AllowedModes { get; set; } = new() { 0, 1, 2 };
    
    /// <summary>
    /// Разрешено ли добавление произвольных доменов
    /// </summary>
    [JsonPropertyName("allow_custom_domain")]
    public bool AllowCustomDomain { get; set; } = true;
    
    /// <summary>
    /// Показывать ли вкладку выбора режима подключения
    /// </summary>
    [JsonPropertyName("show_mode_tab")]
    public bool ShowModeTab { get; set; } = true;
    
    /// <summary>
    /// Показывать ли подсказку про DNS
    /// </summary>
    [JsonPropertyName("show_dns_hint")]
    public bool ShowDnsHint { get; set; } = true;
    
    /// <summary>
    /// Принудительный режим маршрутизации (переопределяет выбор пользователя)
    /// </summary>
    [JsonPropertyName("forced_mode")]
    public int? ForcedMode { get; set; }
    
    /// <summary>
    /// Kill-switch
    /// </summary>
    [JsonPropertyName("kill_switch")]
    public bool KillSwitch { get; set; }
    
    /// <summary>
    /// Режим по умолчанию для новых пользователей
    /// </summary>
    [JsonPropertyName("default_mode")]
    public int? DefaultMode { get; set; }
    
    /// <summary>
    /// Сервисы маршрутизации
    /// </summary>
    [JsonPropertyName("services")]
    public List<RoutingService> Services { get; set; } = new();
    
    /// <summary>
    /// Текст дисклеймера
    /// </summary>
    [JsonPropertyName("disclaimer")]
    public string? Disclaimer { get; set; }
    
    /// <summary>
    /// Версия списков сервисов, по которой был получен этот конфиг.
    /// </summary>
    [JsonPropertyName("lists_version")]
    public string? ListsVersion { get; set; }

    /// <summary>
    /// Заголовок предупреждения о переключении на режим Full.
    /// </summary>
    [JsonPropertyName("full_mode_alert_title")]
    public string? FullModeAlertTitle { get; set; }

    /// <summary>
    /// Текст предупреждения о переключении на режим Full.
    /// </summary>
    [JsonPropertyName("full_mode_alert_message")]
    public string? FullModeAlertMessage { get; set; }

    /// <summary>
    /// Текст кнопки подтверждения предупреждения.
    /// </summary>
    [JsonPropertyName("full_mode_alert_confirm")]
    public string? FullModeAlertConfirm { get; set; }

    /// <summary>
    /// Текст кнопки отмены предупреждения.
    /// </summary>
    [JsonPropertyName("full_mode_alert_cancel")]
    public string? FullModeAlertCancel { get; set; }
}

/// <summary>
/// Ответ от сервера со списками сервисов
/// </summary>
public class ServiceListsResponse
{
    /// <summary>
    /// Версия списков сервисов
    /// </summary>
    [JsonPropertyName("version")]
    public string? Version { get; set; }
    
    /// <summary>
    /// Словарь: ключ сервиса → список доменов
    /// </summary>
    [JsonPropertyName("services")]
    public Dictionary<string, List<string>> Services { get; set; } = new();
}
