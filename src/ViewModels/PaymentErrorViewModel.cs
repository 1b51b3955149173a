using CommunityToolkit.Mvvm.Input;

namespace TalriRia.ViewModels;

/// <summary>The payment error page ("Не удалось открыть оплату"): its text, Retry and Close.</summary>
public sealed class PaymentErrorViewModel
{
    public PaymentErrorViewModel(string errorMessage, Func<Task> retry, Action close)
    {
        ErrorMessage = errorMessage;
        RetryCommand = new AsyncRelayCommand(retry);
        CloseCommand = new RelayCommand(close);
    }

    public string ErrorMessage { get; }
    public IAsyncRelayCommand RetryCommand { get; }
    public IRelayCommand CloseCommand { get; }
}
