using TalriRia.Services.Security;

namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// API secrets for ApiConfig. The keys stay inside the native sytaro library: the signing
    /// secrets are its key markers, which CryptoService hands to SytaRo.
    /// </summary>
    public static class ProtectedConfig
    {
        public static string GetSecretKey() => SytaRo.TokenMainKey;
        public static string GetAESKeyBase64() => SytaRo.TokenDeviceAes;
        public static string GetPAPISecretKey() => SytaRo.TokenPapiKey;
        public static string GetPAPIExpectedMessage() => SytaRo.NativeReady ? SytaRo.GetString(SytaRo.STR_PAPI_EXPECTED) : "";
    }
}
