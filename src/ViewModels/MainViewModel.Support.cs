using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Models;
using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>The Support tab: FAQ answer sheet and the support chat.</summary>
public partial class MainViewModel
{
    public ObservableCollection<ChatMessage> ChatMessages { get; } = new();

    [ObservableProperty] private bool _isChatSending;

    /// <summary>True while the chat (not the FAQ landing) is shown on the Support tab.</summary>
    [ObservableProperty] private bool _isSupportChat;

    /// <summary>Date shown above the chat for the first visible message.</summary>
    [ObservableProperty] private string _chatDateHeader = "";

    public void UpdateChatDateHeader(int firstVisibleIndex)
    {
        if (firstVisibleIndex < 0 || firstVisibleIndex >= ChatMessages.Count) return;
        ChatDateHeader = ChatMessages[firstVisibleIndex].Timestamp.ToLocalTime().ToString("d MMMM");
    }

    /// <summary>Drops chat messages older than ChatFreshness allows when Support is on screen.</summary>
    public void RefreshChatFreshnessIfSupportOpen()
    {
        if (!IsSupportPage || ChatMessages.Count == 0) return;
        var msgs = ChatMessages.Select(m => new ChatFreshness.Msg(m.IsUser, m.Text ?? "", m.Timestamp.ToUniversalTime())).ToList();
        var decision = ChatFreshness.Evaluate(msgs, DateTime.UtcNow, ChatPersistenceService.WelcomeText);
        if (!decision.Changed) return;
        var keep = decision.Keep.Select(i => ChatMessages[i]).ToList();
        ChatMessages.Clear();
        foreach (var m in keep) ChatMessages.Add(m);
        if (!decision.FreshWelcome) return;
        // The chat starts over: the next StartChat greets anew instead of reloading the stale file.
        try { _chatStore.ClearHistory(); }
        catch (Exception ex) { FileLogger.Instance.LogError("MainViewModel", "stale chat history not cleared", ex); }
        IsSupportChat = false;
    }

    // ---- FAQ answer ----

    [ObservableProperty] private bool _isFaqAnswerDialogVisible;

    [RelayCommand]
    private void CloseFaqAnswerDialog()
    {
        IsFaqAnswerDialogVisible = false;
        if (IsSheetFaq) CloseSheet();
    }

    /// <summary>The scrim, Escape or a drag also close the answer sheet: the flag follows it.</summary>
    partial void OnSheetKindChanged(SheetKind value)
    {
        if (value != SheetKind.FaqAnswer) IsFaqAnswerDialogVisible = false;
    }
}
