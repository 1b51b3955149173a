using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.VpnApi;
using MainResponse = TalriRia.Services.VpnApi.MainResponse;

namespace TalriRia.ViewModels;

/// <summary>The Support tab's FAQ list and support chat (send, quick replies, retry, clear, back).</summary>
public partial class MainViewModel
{
    // ---- FAQ ----

    /// <summary>FAQ rows from /main <c>faq</c>, or the cached list until /main has loaded.</summary>
    public IReadOnlyList<FaqItem> FaqItems => MainData?.Faq ?? _settings.GetFaq() ?? [];

    /// <summary>The FAQ entry shown in the answer sheet.</summary>
    [ObservableProperty] private FaqItem? _selectedFaq;

    [RelayCommand]
    private void OpenFaq(FaqItem? item)
    {
        if (item == null) return;
        SelectedFaq = item;
        IsFaqAnswerDialogVisible = true;
        SheetKind = SheetKind.FaqAnswer;
    }

    /// <summary>Keeps what the Support tab needs from a new /main: FAQ, quick replies, support URL.</summary>
    partial void OnMainDataChanged(MainResponse? oldValue, MainResponse? newValue)
    {
        try
        {
            if (newValue?.Faq != null) _settings.SaveFaq(newValue.Faq);
            if (newValue?.SupportConfig != null) _settings.SaveSupportConfig(newValue.SupportConfig);
            if (!string.IsNullOrWhiteSpace(newValue?.SupportLinkAPI)) _settings.SaveSupportLink(newValue.SupportLinkAPI);
            if (!string.IsNullOrWhiteSpace(newValue?.Main?.ConditionsLinkApi)) _settings.SaveConditionsLink(newValue.Main.ConditionsLinkApi);
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("MainViewModel", "support data not saved", ex);
        }
        OnPropertyChanged(nameof(FaqItems));
        OnPropertyChanged(nameof(QuickReplies));
        OnPropertyChanged(nameof(HasQuickReplies));
    }

    // ---- Chat ----

    private readonly ChatPersistenceService _chatStore = new();
    private SupportApiService? _supportApi;

    [ObservableProperty] private string _messageText = "";

    /// <summary>Quick-reply chips from /main <c>support_config</c> (or its cache).</summary>
    public IReadOnlyList<SupportQuickReply> QuickReplies =>
        MainData?.SupportConfig?.QuickReplies ?? _settings.GetSupportConfig()?.QuickReplies ?? [];

    public bool HasQuickReplies => QuickReplies.Count > 0;

    [RelayCommand]
    private void StartChat()
    {
        if (ChatMessages.Count == 0) LoadChatHistory();
        IsSupportChat = true;
    }

    [RelayCommand]
    private void Back() => IsSupportChat = false;

    [RelayCommand]
    private async Task Send()
    {
        var text = MessageText.Trim();
        if (text.Length == 0 || IsChatSending) return;
        MessageText = "";
        await SendTextAsync(text);
    }

    [RelayCommand]
    private async Task SendQuickReply(SupportQuickReply? reply)
    {
        var text = (string.IsNullOrWhiteSpace(reply?.Query) ? reply?.Label : reply.Query)?.Trim();
        if (string.IsNullOrEmpty(text) || IsChatSending) return;
        await SendTextAsync(text);
    }

    [RelayCommand]
    private async Task RetrySupportMessage(ChatMessage? message)
    {
        if (message == null || !message.IsError || message.IsSending || IsChatSending) return;
        await DeliverAsync(message);
    }

    [RelayCommand]
    private void ClearChat()
    {
        try { _chatStore.ClearHistory(); }
        catch (Exception ex) { FileLogger.Instance.LogError("MainViewModel", "chat history not cleared", ex); }
        ChatMessages.Clear();
        LoadChatHistory();
    }

    private void LoadChatHistory()
    {
        var parser = new TextParsingService();
        foreach (var m in _chatStore.LoadMessages())
        {
            // A message still "sending" when the program closed never got its answer.
            if (m.Status == MessageStatus.Sending)
            {
                m.Status = MessageStatus.Failed;
                m.IsError = true;
            }
            if (!m.IsUser) m.FormattedContent = parser.Parse(m.Text);
            ChatMessages.Add(m);
        }
    }

    private async Task SendTextAsync(string text)
    {
        var message = new ChatMessage { Text = text, IsUser = true, Timestamp = DateTime.Now };
        ChatMessages.Add(message);
        await DeliverAsync(message);
    }

    /// <summary>Sends a user message to the support URL; the answer is added below it, or the message is marked failed.</summary>
    private async Task DeliverAsync(ChatMessage message)
    {
        message.IsError = false;
        message.ErrorMessage = "";
        message.Status = MessageStatus.Sending;
        message.IsSending = true;
        IsChatSending = true;
        try
        {
            var url = _settings.GetSupportLink() ?? MainData?.SupportLinkAPI;
            _supportApi ??= new SupportApiService(url);
            _supportApi.UpdateApiUrl(url);
            var result = await _supportApi.SendMessageAsync(message.Text, HardwareIdService.Instance.GetVendorIdForSupport());
            if (result.IsSuccess)
            {
                message.Status = MessageStatus.Sent;
                var answer = result.ResponseText ?? "";
                ChatMessages.Add(new ChatMessage
                {
                    Text = answer,
                    FormattedContent = new TextParsingService().Parse(answer),
                    IsUser = false,
                    Timestamp = DateTime.Now,
                    ShowManageButton = (MainData?.SupportConfig ?? _settings.GetSupportConfig())?.ManageSubscriptionButton != false
                });
            }
            else
            {
                MarkFailed(message, result.ErrorMessage);
            }
        }
        catch (Exception ex)
        {
            FileLogger.Instance.LogError("MainViewModel", "support message not sent", ex);
            MarkFailed(message, ex.Message);
        }
        finally
        {
            message.IsSending = false;
            IsChatSending = false;
            _ = _chatStore.DebouncedSaveAsync(ChatMessages.ToList());
        }
    }

    // ---- Chat actions: links, e-mail and phone in answers, the answer's buttons ----

    [RelayCommand]
    private void OpenLinking(string? url)
    {
        if (!string.IsNullOrWhiteSpace(url)) OpenInBrowser(url);
    }

    [RelayCommand]
    private Task CopyEmail(string? email) => CopyToClipboardAsync(email);

    [RelayCommand]
    private Task CopyPhone(string? phone) => CopyToClipboardAsync(phone);

    private static async Task CopyToClipboardAsync(string? text)
    {
        if (string.IsNullOrEmpty(text)) return;
        var clipboard = (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow?.Clipboard;
        if (clipboard != null) await clipboard.SetTextAsync(text);
    }

    /// <summary>"Управление подпиской" in an answer opens My subscription.</summary>
    [RelayCommand]
    private void OpenSubscription() => IsSubscriptionManagementVisible = true;

    // No operator or Telegram address is known to the program yet (nothing in /main carries one),
    // and no answer turns these buttons on; the commands exist for the message template.
    [RelayCommand]
    private void OpenLiveOperator(ChatMessage? message) =>
        FileLogger.Instance.LogWarning("MainViewModel", "live operator: no address known");

    [RelayCommand]
    private void OpenTelegramSupport(ChatMessage? message) =>
        FileLogger.Instance.LogWarning("MainViewModel", "Telegram support: no address known");

    private static void MarkFailed(ChatMessage message, string? error)
    {
        message.Status = MessageStatus.Failed;
        message.IsError = true;
        message.ErrorMessage = error ?? "";
    }
}
