using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Controls;
using TalriRia.Models;
using TalriRia.Services;
using TalriRia.Services.VpnApi;
using TalriRia.ViewModels;
using TalriRia.Views;

namespace TalriRia.Tests;

/// <summary>The Support tab: FAQ answer sheet, support chat against the API stand-in, support logs page.</summary>
public class SupportTests
{
    private static readonly FaqItem Faq = new() { Question = "Как подключиться?", Answer = "Нажмите **Подключить**." };

    [AvaloniaFact]
    public void Faq_answer_opens_in_the_sheet_and_closes()
    {
        var vm = new MainViewModel(new VpnService());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        var sheet = window.FindControl<ScrollViewer>("FaqAnswerScroll")!;

        vm.OpenFaqCommand.Execute(Faq);
        window.UpdateLayout();
        Assert.True(sheet.IsEffectivelyVisible);
        Assert.Contains(sheet.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == Faq.Question);
        var answer = sheet.GetVisualDescendants().OfType<FaqAnswerText>().Single();
        Assert.Equal("Нажмите Подключить.", string.Concat(answer.Inlines!.OfType<Run>().Select(r => r.Text)));

        vm.CloseFaqAnswerDialogCommand.Execute(null);
        Assert.False(sheet.IsEffectivelyVisible);
        Assert.False(vm.IsSheetOpen);
    }

    [AvaloniaFact]
    public async Task Two_messages_are_delivered_with_the_stand_ins_replies_and_come_back_after_a_restart()
    {
        var vm = await ChatWithSupportLinkAsync();
        vm.MessageText = "Первое сообщение";
        await vm.SendCommand.ExecuteAsync(null);
        var quickReply = vm.QuickReplies.First();
        await vm.SendQuickReplyCommand.ExecuteAsync(quickReply);

        var chat = vm.ChatMessages;
        Assert.Equal(5, chat.Count); // greeting, message, reply, quick reply's query, reply
        Assert.Equal(new[] { "Первое сообщение", quickReply.Query }, chat.Where(m => m.IsUser).Select(m => m.Text));
        Assert.All(chat.Where(m => m.IsUser), m => Assert.True(m.Status == MessageStatus.Sent && !m.IsError));
        Assert.Contains("«Первое сообщение»", chat[2].Text);
        Assert.True(chat[2].ShowManageButton); // the stand-in's support_config turns it on
        Assert.Contains($"«{quickReply.Query}»", chat[4].Text);

        var texts = chat.Select(m => m.Text).ToList();
        await Eventually(() => new ChatPersistenceService().LoadMessages().Count == texts.Count);
        var next = new MainViewModel(new VpnService());
        next.StartChatCommand.Execute(null);
        Assert.Equal(texts, next.ChatMessages.Select(m => m.Text));
        Assert.True(next.ChatMessages[2].FormattedContent.Segments.Count > 0);
    }

    [AvaloniaFact]
    public async Task A_message_that_cannot_reach_support_is_failed_and_retry_delivers_it()
    {
        var vm = await ChatWithSupportLinkAsync();
        var settings = new AppSettingsService();
        var link = settings.GetSupportLink()!;
        settings.SaveSupportLink("http://127.0.0.1:9/api/support");
        ChatMessage message;
        try
        {
            vm.MessageText = "Нет связи";
            await vm.SendCommand.ExecuteAsync(null);
            message = vm.ChatMessages.Last();
            Assert.True(message.IsUser && message.IsError);
            Assert.Equal(MessageStatus.Failed, message.Status);
        }
        finally
        {
            settings.SaveSupportLink(link);
        }

        await vm.RetrySupportMessageCommand.ExecuteAsync(message);
        Assert.Equal(MessageStatus.Sent, message.Status);
        Assert.False(message.IsError);
        Assert.Contains("«Нет связи»", vm.ChatMessages.Last().Text);
    }

    [AvaloniaFact]
    public async Task An_empty_message_is_not_sent()
    {
        var vm = new MainViewModel(new VpnService());
        vm.StartChatCommand.Execute(null);
        var count = vm.ChatMessages.Count;

        vm.MessageText = "  \n ";
        await vm.SendCommand.ExecuteAsync(null);

        Assert.Equal(count, vm.ChatMessages.Count);
        Assert.False(vm.IsChatSending);
    }

    [AvaloniaFact]
    public async Task Logs_page_opened_from_Settings_copies_and_saves_the_log()
    {
        var vm = new MainViewModel(new VpnService());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs(); // the window builds its overlays once loaded
        SupportLogService.Instance.Log(SupportLogService.Event.AppOpen, "support-logs-test");

        vm.OpenSupportLogsCommand.Execute(null);
        await Eventually(() => vm.SupportLogs != null);
        window.UpdateLayout();
        var logs = vm.SupportLogs!;
        Assert.True(window.GetVisualDescendants().OfType<SupportLogsPage>().Single().IsEffectivelyVisible);
        Assert.Contains("support-logs-test", logs.LogsText);

        await logs.CopyLogsCommand.ExecuteAsync(null);
        Assert.Equal(logs.LogsText, await window.Clipboard!.TryGetTextAsync());

        logs.SaveLogsCommand.Execute(null);
        Assert.StartsWith("Сохранено: ", logs.LogsInfo);
        Assert.Contains("support-logs-test", File.ReadAllText(logs.LogsInfo["Сохранено: ".Length..]));

        logs.CloseLogsCommand.Execute(null);
        Assert.Null(vm.SupportLogs);
    }

    // ---- Rules the jobs rest on ----

    [AvaloniaFact]
    public void Closing_the_sheet_by_scrim_or_Escape_also_closes_the_faq_answer()
    {
        var vm = new MainViewModel(new VpnService());
        vm.OpenFaqCommand.Execute(Faq);
        vm.CloseSheetCommand.Execute(null);
        Assert.False(vm.IsFaqAnswerDialogVisible);
    }

    [AvaloniaFact]
    public void Faq_answer_keeps_bold_and_paragraphs_and_opens_bare_links_as_addresses()
    {
        var opened = new List<string>();
        var text = new FaqAnswerText
        {
            LinkCommand = new RelayCommand<string>(s => opened.Add(s!)),
            Markdown = "**Шаг 1.** Откройте t.me/talri_test\n\nили **b напишите help@example.org",
        };
        var window = new Window { Content = text, Width = 600, Height = 300 };
        window.Show();
        window.UpdateLayout();

        var bold = Assert.IsType<Run>(text.Inlines![0]);
        Assert.Equal(("Шаг 1.", FontWeight.Bold), (bold.Text, bold.FontWeight));
        Assert.Equal(2, text.Inlines.OfType<LineBreak>().Count());
        Assert.Contains(text.Inlines.OfType<Run>(), r => r.Text == "или **b напишите ");
        var links = text.Inlines.OfType<InlineUIContainer>().Select(c => (TextBlock)c.Child).ToList();
        Assert.Equal(new[] { "t.me/talri_test", "help@example.org" }, links.Select(l => l.Text));

        foreach (var point in links.Select(l => l.TranslatePoint(new Point(3, 3), window)!.Value))
        {
            window.MouseDown(point, MouseButton.Left);
            window.MouseUp(point, MouseButton.Left);
        }
        Assert.Equal(new[] { "https://t.me/talri_test", "mailto:help@example.org" }, opened);
    }

    [AvaloniaFact]
    public void A_link_on_a_wrapped_line_of_an_answer_opens()
    {
        const string answer = "Подробнее об этом написано на странице https://example.org/help, откройте её.";
        var opened = new List<string>();
        var text = new RichTextBlock
        {
            Width = 180,
            RichContent = new TextParsingService().Parse(answer),
            LinkClickedCommand = new RelayCommand<string>(s => opened.Add(s!)),
        };
        var window = new Window { Content = text, Width = 300, Height = 200 };
        window.Show();
        window.UpdateLayout();

        var link = text.TextLayout.HitTestTextRange(answer.IndexOf("https"), 8).First();
        Assert.True(link.Top > 0);
        var point = text.TranslatePoint(link.Center, window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Assert.Equal(["https://example.org/help"], opened);
    }

    [AvaloniaFact]
    public void A_lone_stale_greeting_restarts_the_chat_when_Support_is_shown_again()
    {
        new ChatPersistenceService().SaveMessages([
            new ChatMessage { Text = ChatPersistenceService.WelcomeText, Timestamp = DateTime.Now.AddMinutes(-15) }]);
        var vm = new MainViewModel(new VpnService());
        vm.NavigateToSupport();
        vm.StartChatCommand.Execute(null);

        vm.RefreshChatFreshnessIfSupportOpen();
        Assert.False(vm.IsSupportChat);

        vm.StartChatCommand.Execute(null);
        var greeting = Assert.Single(vm.ChatMessages);
        Assert.True(DateTime.Now - greeting.Timestamp < TimeSpan.FromMinutes(1));
    }

    [Theory]
    [InlineData(-25 * 60, -5, new[] { 1 }, false, true)] // an old message goes, a fresh greeting stays
    [InlineData(-24 * 60, -5, new[] { 0, 1 }, false, false)] // exactly 24 h old still counts
    [InlineData(-25 * 60, -10, new[] { 1 }, false, true)] // a greeting exactly 10 min old is not stale
    [InlineData(-25 * 60, -11, new int[0], true, true)] // a lone greeting older than 10 min restarts
    public void Chat_freshness_keeps_the_last_24_hours_and_restarts_on_a_lone_stale_greeting(
        int userAgeMinutes, int greetingAgeMinutes, int[] keep, bool restart, bool changed)
    {
        var now = DateTime.UtcNow;
        var decision = ChatFreshness.Evaluate([
            new ChatFreshness.Msg(true, "вопрос", now.AddMinutes(userAgeMinutes)),
            new ChatFreshness.Msg(false, ChatPersistenceService.WelcomeText, now.AddMinutes(greetingAgeMinutes))],
            now, ChatPersistenceService.WelcomeText);
        Assert.Equal(keep, decision.Keep);
        Assert.Equal((restart, changed), (decision.FreshWelcome, decision.Changed));
    }

    [AvaloniaFact]
    public void A_message_still_sending_when_the_program_closed_comes_back_failed()
    {
        new ChatPersistenceService().SaveMessages([
            new ChatMessage { Text = "в пути", IsUser = true, Timestamp = DateTime.Now, Status = MessageStatus.Sending }]);
        var vm = new MainViewModel(new VpnService());
        vm.StartChatCommand.Execute(null);

        var message = Assert.Single(vm.ChatMessages);
        Assert.Equal((MessageStatus.Failed, true), (message.Status, message.IsError));
    }

    [Fact]
    public void A_phone_number_in_an_answer_is_one_segment()
    {
        var phone = Assert.Single(new TextParsingService().Parse("Звоните +7 800 555-35-35.").Segments,
            s => s.Type == TextSegmentType.Phone);
        Assert.Equal("+7 800 555-35-35", phone.Text);
    }

    // ---- helpers ----

    /// <summary>A view model with /main loaded from the API stand-in (support link, quick replies) and a fresh chat.</summary>
    private static async Task<MainViewModel> ChatWithSupportLinkAsync()
    {
        var vm = new MainViewModel(new VpnService());
        await vm.LoadMainData();
        Assert.Equal(MainDataLoadingState.Success, vm.MainDataLoadingState);
        vm.ClearChatCommand.Execute(null);
        vm.StartChatCommand.Execute(null);
        return vm;
    }

    private static async Task Eventually(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++) await Task.Delay(50);
        Assert.True(done());
    }
}
