namespace TalriRia.Models;

/// <summary>Kind of a payment request failure.</summary>
public enum PaymentErrorType { Unknown, NetworkError, Timeout, ServerError, ServerSpecificError, BadRequest, Unauthorized, RateLimit }
