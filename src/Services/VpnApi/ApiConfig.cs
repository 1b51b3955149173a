using System;
using System.Text;
using System.Threading.Tasks;
using TalriRia.Services.Security;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Конфигурация API клиента
    /// </summary>
    public class ApiConfig
    {
        /// <summary>
        /// Динамический менеджер доменов (singleton)
        /// </summary>
        public DynamicDomainManager DomainManager { get; set; } = DynamicDomainManager.Instance;

        /// <summary>
        /// Секретный ключ для шифрования запросов
        /// Защищен от дизассемблирования через ProtectedConfig
        /// </summary>
        public string SecretKey { get; set; } = ProtectedConfig.GetSecretKey();

        /// <summary>
        /// AES ключ для дополнительного шифрования
        /// Защищен от дизассемблирования через ProtectedConfig
        /// </summary>
        public string AESKeyBase64 { get; set; } = ProtectedConfig.GetAESKeyBase64();

        /// <summary>
        /// Если задано, базовый URL берется из этого значения (для локальной разработки)
        /// </summary>
        public string StaticOverrideUrl { get; set; }

        // PAPI ключи для проверки message в ответах (защищены от дизассемблирования)
        public string PAPISecretKey { get; set; } = ProtectedConfig.GetPAPISecretKey();
        public string PAPIExpectedMessage { get; set; } = ProtectedConfig.GetPAPIExpectedMessage();

        /// <summary>
        /// Ключ AES уровня устройства.
        /// </summary>
        public byte[] AESKey => SytaRo.DeviceAesMarker;

        /// <summary>
        /// Получить актуальный базовый URL (динамически обновляется)
        /// </summary>
        public async Task<string> GetBaseUrlAsync()
        {
            // Если установлен override URL, используем его
            if (!string.IsNullOrEmpty(StaticOverrideUrl))
            {
                return StaticOverrideUrl;
            }
            
            var domainHost = await DomainManager.GetCurrentDomainAsync();

            var fullUrl = domainHost + SytaRo.GetString(1);

            return fullUrl;
        }

        /// <summary>
        /// Получить полный URL для указанного эндпоинта
        /// </summary>
        /// <param name="endpoint">Эндпоинт (например, "api.php")</param>
        public async Task<string> GetEndpointUrlAsync(string endpoint)
        {
            var baseUrl = await GetBaseUrlAsync();
            return baseUrl + endpoint;
        }

        /// <summary>
        /// Загружает конфигурацию из переменных окружения
        /// </summary>
        public static ApiConfig LoadFromEnvironment()
        {
            var config = new ApiConfig();
            
            // Переопределение URL через переменную окружения (для локальной разработки)
            var overrideUrl = Environment.GetEnvironmentVariable("TALRIRIA_API_URL");
            if (!string.IsNullOrEmpty(overrideUrl))
            {
                config.StaticOverrideUrl = overrideUrl;
            }
            
            // Переопределение секретного ключа через переменную окружения
            var secretKey = Environment.GetEnvironmentVariable("TALRIRIA_API_SECRET");
            if (!string.IsNullOrEmpty(secretKey))
            {
                config.SecretKey = secretKey;
            }
            
            return config;
        }
    }
}
