using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalriRia.Services;
using TalriRia.Services.Email;
using TalriRia.Services.ServerPage;
using TalriRia.ViewModels;
using TalriRia.Views;

namespace TalriRia.Tests;

/// <summary>The tester journal that F2 opens in debug and tester builds, and the journal's own rules.</summary>
public class JournalTests
{
    private static readonly DateTime T0 = new(2026, 3, 14, 9, 26, 53, 589);

    private static string TempDir() => Directory.CreateTempSubdirectory("journal-test-").FullName;

    /// <summary>A debug or tester build turns the journal on at start (MainViewModel.StartTesterJournal); the test does the same in a folder of its own.</summary>
    private static TesterJournal StartJournal() => TesterJournal.Configure(true, TempDir());

    private static void StopJournal() => TesterJournal.Configure(false, null);

    private static (MainViewModel, MainWindow) ShowWindow()
    {
        var vm = new MainViewModel(new VpnService());
        var window = new MainWindow { DataContext = vm };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        // A window that another test left open may hold the keyboard focus; the keys go to this one.
        window.FocusManager?.ClearFocus();
        return (vm, window);
    }

    private static bool PageVisible(MainWindow window)
    {
        window.UpdateLayout();
        return window.GetVisualDescendants().OfType<TesterJournalPage>().Single().IsEffectivelyVisible;
    }

    [AvaloniaFact]
    public void F2_opens_and_closes_the_tester_journal_in_a_tester_build()
    {
        var journal = StartJournal();
        try
        {
            // Photo entries: the support events other tests log while the journal is on land elsewhere.
            journal.Avatar("→ /avatar_get");
            var (vm, window) = ShowWindow();

            window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);
            Assert.True(PageVisible(window));
            Assert.Contains(vm.TesterJournalEntries, e => e.Text == "→ /avatar_get");

            // Entries written while the page is open show up in it.
            journal.Avatar("← /avatar_get: нет ответа", error: true);
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(vm.TesterJournalEntries, e => e.Text == "← /avatar_get: нет ответа" && e.IsError);
            Assert.StartsWith("Все · записей: ", vm.TesterJournalSummary);

            window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);
            Assert.False(PageVisible(window));
        }
        finally { StopJournal(); }
    }

    [AvaloniaFact]
    public async Task The_journal_copies_and_saves_what_the_selected_chip_shows()
    {
        var journal = StartJournal();
        try
        {
            journal.Email("→ отправить код (привязка): a@b.c");
            journal.Page("закрыть окно: Esc");
            var (vm, window) = ShowWindow();
            window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);

            vm.SelectTesterJournalChipCommand.Execute("page");
            Assert.Equal("page", vm.TesterJournalChips.Single(c => c.IsSelected).Key);
            await vm.CopyTesterJournalCommand.ExecuteAsync(null);
            var copied = await window.Clipboard!.TryGetTextAsync();
            Assert.StartsWith("Журнал тестера · Версия ", copied);
            Assert.Contains("Фильтр: Страница · записей: 1\n", copied);
            Assert.Contains(" · Страница · закрыть окно: Esc\n", copied);
            Assert.DoesNotContain("отправить код", copied);

            vm.SaveTesterJournalCommand.Execute(null);
            var path = Path.Combine(journal.Dir!, "tester_journal_export.txt");
            Assert.Equal("Страница · записей: 1 · сохранено: " + path, vm.TesterJournalSummary);
            Assert.Equal(copied, File.ReadAllText(path));
        }
        finally { StopJournal(); }
    }

    [AvaloniaFact]
    public async Task Main_email_and_page_work_writes_its_lines_to_the_journal()
    {
        var journal = StartJournal();
        await StandIns.State("""{"subscription":{"active":true,"expire_ts":0},"email":{"linked":false,"email":null}}""", StandIns.Device);
        try
        {
            var vm = new MainViewModel(new VpnService());
            await vm.LoadMainData();
            vm.OpenProfileOfferCommand.Execute(null);
            vm.EmailSheet!.Flow.OnEmailChanged($"journal.{Guid.NewGuid():N}"[..16] + "@example.ru");
            await vm.EmailSheet.Flow.SendCodeAsync();
            vm.MainData!.Main!.ProfilePage = new ProfilePageSpec { Link = "https://pages.test/profile" };
            vm.NavigateToCommand.Execute(MainViewModel.PageSettings);
            await vm.HandleDismissUri("dismiss://close2");

            Assert.Contains(journal.Filtered("data"), e => e.Text.StartsWith("/main ok (load, ") && e.Text.Contains("email: enabled=да linked=нет"));
            Assert.Contains(journal.Filtered("email"), e => e.Text.StartsWith("→ отправить код"));
            Assert.Contains(journal.Filtered("email"), e => e.Text == "итог: код отправлен (link)");
            // The e-mail track lands once: in its own section, not again as a support event.
            Assert.DoesNotContain(journal.Snapshot(), e => e.Text.StartsWith("email_code_sent"));
            Assert.Contains(journal.Filtered("page"), e => e.Text == "закрыть окно: по странице (dismiss)");
        }
        finally
        {
            StopJournal();
            new AppSettingsService().SetEmailValue(KeyValueEmailPendingStore.Key, null);
        }
    }

    // ---- Rules the journal rests on ----

    [AvaloniaFact]
    public void F2_is_left_to_the_window_where_the_build_has_no_journal()
    {
        StopJournal();
        var (vm, window) = ShowWindow();

        window.KeyPressQwerty(PhysicalKey.F2, RawInputModifiers.None);

        Assert.False(vm.IsTesterJournalVisible);
        Assert.False(PageVisible(window));
        // Release without the tester flag keeps the journal off; debug or the flag turn it on.
        Assert.False(JournalGate.Enabled(debugBuild: false, testerBuild: false));
        Assert.True(JournalGate.Enabled(debugBuild: false, testerBuild: true));
    }

    [Fact]
    public void Chips_filter_by_section_and_the_errors_chip_takes_errors_of_every_section()
    {
        var vpnError = new JournalEntry(T0, JournalSection.Vpn, "трафик не идёт", IsError: true);
        var vpn = new JournalEntry(T0, JournalSection.Vpn, "туннель поднялся");
        var parse = new JournalEntry(T0, JournalSection.Errors, "исключение");
        var photo = new JournalEntry(T0, JournalSection.Avatar, "→ /avatar_get");

        JournalEntry[] all = [vpnError, vpn, parse, photo];
        Assert.Equal([vpnError, parse], all.Where(e => JournalFilter.Matches(e, JournalFilter.ErrorsKey)));
        Assert.Equal([vpnError, vpn], all.Where(e => JournalFilter.Matches(e, "vpn")));
        Assert.Equal([photo], all.Where(e => JournalFilter.Matches(e, "photo")));
        Assert.Equal(all, all.Where(e => JournalFilter.Matches(e, null)));
        Assert.DoesNotContain(all, e => JournalFilter.Matches(e, "unknown"));
        // Every chip but "all" and "errors" names a section of its own.
        var sections = JournalFilter.Chips.Select(c => JournalFilter.SectionOf(c.Key)).OfType<JournalSection>().ToList();
        Assert.Equal(sections.Count, sections.Distinct().Count());
        Assert.Equal(Enum.GetValues<JournalSection>().Length - 1, sections.Count);
    }

    [Fact]
    public void A_file_line_parses_back_to_its_entry_and_anything_else_is_refused()
    {
        var entry = new JournalEntry(T0, JournalSection.Errors, "команда · с разделителем ⏎ внутри", IsError: true);
        var line = JournalText.FileLine(entry);
        Assert.Equal("2026-03-14 09:26:53.589 · Ошибки · ⚠ команда · с разделителем ⏎ внутри", line);
        Assert.Equal(entry, JournalText.ParseFileLine(line));

        foreach (var section in Enum.GetValues<JournalSection>())
        {
            var e = new JournalEntry(T0, section, "текст");
            Assert.Equal(e, JournalText.ParseFileLine(JournalText.FileLine(e)));
        }

        Assert.Null(JournalText.ParseFileLine("2026-03-14 09:26:53 · VPN · без миллисекунд"));
        Assert.Null(JournalText.ParseFileLine("2026-03-14 09:26:53.589 · Прочее · неизвестная метка"));
        Assert.Null(JournalText.ParseFileLine("2026-03-14 09:26:53.589 ·  · пустая метка"));
        Assert.Null(JournalText.ParseFileLine("2026-03-14 09:26:53.589 - VPN - другой разделитель"));
        Assert.Null(JournalText.ParseFileLine("2026-03-14 09:26:53.589 · VPN"));
    }

    [Fact]
    public void Repeats_within_a_minute_of_the_first_collapse_into_one_counter_line()
    {
        var journal = new TesterJournal(true, null);
        journal.Add(JournalSection.Vpn, "сеть пропала", at: T0);
        journal.Add(JournalSection.Vpn, "сеть пропала", at: T0.AddSeconds(20));
        journal.Add(JournalSection.Data, "/main ok", at: T0.AddSeconds(25));
        journal.Add(JournalSection.Vpn, "сеть пропала", at: T0.AddSeconds(50));
        // 61 s after the head of the series: a new head, and the counter closes the old series.
        journal.Add(JournalSection.Vpn, "сеть пропала", at: T0.AddSeconds(61));
        journal.Add(JournalSection.Vpn, "сеть вернулась", at: T0.AddSeconds(62));

        Assert.Equal(
        [
            "сеть пропала", "/main ok", "↑ повторилось ещё 2 раза", "сеть пропала", "сеть вернулась",
        ], journal.Filtered(null).Select(e => e.Text));
    }

    [Fact]
    public void Text_goes_in_on_one_line_with_codes_masked_and_the_length_capped()
    {
        Assert.Equal("первая ⏎ вторая третья", JournalText.Clean("  первая\r\nвторая\nтретья\t "));
        Assert.Equal("проверить code: *** и кода=***", JournalText.Clean("проверить code: 123456 и кода='ab-12'"));
        Assert.Equal("pin=12", JournalText.Clean("pin=12"));

        // A code that straddles the cut is masked before the text is cut.
        var cut = JournalText.Clean(new string('x', 596) + " otp=987654");
        Assert.Equal(JournalText.MaxTextLength, cut.Length);
        Assert.DoesNotContain("98", cut);
        Assert.EndsWith("…", cut);
    }

    [Fact]
    public void A_new_start_reads_back_the_days_in_order_with_the_rotated_part_first()
    {
        var dir = TempDir();
        var day1 = new DateTime(2026, 3, 13);
        var day2 = new DateTime(2026, 3, 14);
        File.WriteAllLines(Path.Combine(dir, JournalFiles.FileName(day2)),
            [JournalText.FileLine(new(day2.AddHours(10), JournalSection.Vpn, "третья"))]);
        File.WriteAllLines(Path.Combine(dir, JournalFiles.RotatedName(day2)),
            [JournalText.FileLine(new(day2.AddHours(9), JournalSection.Vpn, "вторая")), "битая строка"]);
        File.WriteAllLines(Path.Combine(dir, JournalFiles.FileName(day1)),
            [JournalText.FileLine(new(day1.AddHours(23), JournalSection.Data, "первая", IsError: true))]);
        File.WriteAllText(Path.Combine(dir, "tester_journal_export.txt"), "Журнал тестера · выгрузка\n");

        var journal = new TesterJournal(true, dir);
        journal.LoadHistory();

        Assert.Equal(["первая", "вторая", "третья"], journal.Snapshot().Select(e => e.Text));
        Assert.True(journal.Snapshot()[0].IsError);
        // Files of seven and more days back are expired; the export and foreign files never are.
        var names = Directory.GetFiles(dir).Append(Path.Combine(dir, "other.log")).ToList();
        Assert.Equal([Path.Combine(dir, JournalFiles.FileName(day1))], JournalFiles.Expired(names, day1.AddDays(7)));
        Assert.Empty(JournalFiles.Expired(names, day1.AddDays(6)));
    }
}
