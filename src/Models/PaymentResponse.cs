namespace TalriRia.Models;

/// <summary>
/// Response from payment process
/// </summary>
public class PaymentResponse
{
    public bool IsSuccess { get; set; }
    public string PaymentUrl { get; set; }
    public string ErrorTitle { get; set; }
    public string ErrorMessage { get; set; }
    public int ResultCode { get; set; }
    public PaymentErrorType ErrorType { get; set; }
    /// <summary>
    /// True when the payment URL should be opened in the system's default browser
    /// (resultCode=300 or explicit trigger), rather than the embedded payment window.
    /// </summary>
    public bool OpenInDefaultBrowser { get; set; }

    public static PaymentResponse Success(string paymentUrl, int resultCode = 200) => 
        new() { IsSuccess = true, PaymentUrl = paymentUrl, ResultCode = resultCode, OpenInDefaultBrowser = false };

    /// <summary>
    /// For resultCode=300: external browser payment — platform opens the URL itself.
    /// </summary>
    public static PaymentResponse SuccessExternalBrowser(string paymentUrl, int resultCode = 300) =>
        new() { IsSuccess = true, PaymentUrl = paymentUrl, ResultCode = resultCode, OpenInDefaultBrowser = true };

    public static PaymentResponse Error(string errorTitle, string errorMessage, int resultCode, PaymentErrorType errorType = PaymentErrorType.Unknown) => 
        new() { IsSuccess = false, ErrorTitle = errorTitle, ErrorMessage = errorMessage, ResultCode = resultCode, ErrorType = errorType };
}
