using System.Text.Json.Serialization;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Запрос на активацию режима
    /// </summary>
    public class ActivateModeRequest
    {
        /// <summary>
        /// Тип подписки
        /// </summary>
        [JsonPropertyName("subscribe_type")]
        public string SubscribeType { get; set; } = string.Empty;

        /// <summary>
        /// Тип оплаты
        /// </summary>
        [JsonPropertyName("pay_type")]
        public string PayType { get; set; } = string.Empty;

        /// <summary>
        /// Название подписки (по умолчанию "c")
        /// </summary>
        [JsonPropertyName("subscribe_name")]
        public string SubscribeName { get; set; } = "c";

        /// <summary>
        /// Пользователь
        /// </summary>
        [JsonPropertyName("user")]
        public string User { get; set; } = string.Empty;
    }
}
