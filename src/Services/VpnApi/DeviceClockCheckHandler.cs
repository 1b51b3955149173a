namespace TalriRia.Services.VpnApi
{
    /// <summary>
    /// Hands each API response's <c>Date</c> header, with the send and receive times, to
    /// DeviceClockCheck, which marks the device clock wrong when it is far off.
    /// </summary>
    public sealed class DeviceClockCheckHandler : DelegatingHandler
    {
        public DeviceClockCheckHandler(HttpMessageHandler inner) : base(inner) { }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var sentAt = DateTimeOffset.UtcNow;
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            try { DeviceClockCheck.ObserveResponse(response.Headers.Date, sentAt, DateTimeOffset.UtcNow); } catch { }
            return response;
        }
    }
}
