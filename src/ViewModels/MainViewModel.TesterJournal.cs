using System.Collections.ObjectModel;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TalriRia.Services;

namespace TalriRia.ViewModels;

/// <summary>
/// The tester journal page that F2 opens over the window. The journal runs where JournalGate allows
/// it: debug builds and tester builds (a release build made with <c>-p:TesterBuild=true</c>).
/// </summary>
public partial class MainViewModel
{
#if TESTER
    private const bool TesterBuild = true;
#else
    private const bool TesterBuild = false;
#endif

    /// <summary>At start: turns the journal on, in the folder of the support logs, where the build allows it.</summary>
    public static void StartTesterJournal()
    {
        if (!JournalGate.Enabled(DebugBuild, TesterBuild)) return;
        TesterJournal.Configure(true, SupportLogService.Instance.DataDir);
        FileLogger.Mirror = (tag, message, error) =>
            TesterJournal.Instance.Add(JournalText.SectionForTag(tag, message), $"[{tag}] {message}", error);
        Services.LogShip.LogShipService.Instance.DesyncEvent += (_, ev, details) =>
        {
            if (JournalText.DesyncEvent(ev, details) is { } line) TesterJournal.Instance.Desync(line.Text, line.IsError);
        };
    }

    [ObservableProperty] private bool _isTesterJournalVisible;
    [ObservableProperty] private string _testerJournalSummary = "";
    [ObservableProperty] private bool _isTesterJournalEmpty = true;

    public ObservableCollection<TesterJournalChip> TesterJournalChips { get; } =
        new(JournalFilter.Chips.Select(c => new TesterJournalChip(c.Key, c.Label) { IsSelected = c.Key == JournalFilter.All }));

    /// <summary>The entries the selected chip lets through, oldest first.</summary>
    public ObservableCollection<JournalEntry> TesterJournalEntries { get; } = new();

    private string _journalFilter = JournalFilter.All;
    private static string AppVersionText =>
        "Версия " + (System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0");
    private string? _journalStatus;
    private TesterJournal? _shownJournal;
    private IClipboard? _journalClipboard;
    private int _journalRefreshQueued;

    /// <summary>F2: opens or closes the page. False, and the key is not taken, where the journal is off.</summary>
    public bool ToggleTesterJournal(IClipboard? clipboard)
    {
        if (IsTesterJournalVisible)
        {
            CloseTesterJournal();
            return true;
        }
        var journal = TesterJournal.Instance;
        if (!journal.Enabled) return false;
        _shownJournal = journal;
        _journalClipboard = clipboard;
        _journalStatus = null;
        journal.EntryAdded += OnTesterJournalEntryAdded;
        RefreshTesterJournal();
        IsTesterJournalVisible = true;
        return true;
    }

    [RelayCommand]
    private void CloseTesterJournal()
    {
        if (_shownJournal != null) _shownJournal.EntryAdded -= OnTesterJournalEntryAdded;
        _shownJournal = null;
        IsTesterJournalVisible = false;
    }

    [RelayCommand]
    private void SelectTesterJournalChip(string? key)
    {
        _journalFilter = string.IsNullOrEmpty(key) ? JournalFilter.All : key;
        foreach (var chip in TesterJournalChips) chip.IsSelected = chip.Key == _journalFilter;
        _journalStatus = null;
        RefreshTesterJournal();
    }

    /// <summary>Copies what the list shows, in the file format, under a line naming the version and the filter.</summary>
    [RelayCommand]
    private async Task CopyTesterJournal()
    {
        if (_shownJournal == null) return;
        if (_journalClipboard == null)
            _journalStatus = "буфер обмена недоступен";
        else
        {
            await _journalClipboard.SetTextAsync(_shownJournal.ExportText(_journalFilter, AppVersionText));
            _journalStatus = "скопировано";
        }
        RefreshTesterJournal();
    }

    /// <summary>Writes what the list shows to tester_journal_export.txt in the journal's folder.</summary>
    [RelayCommand]
    private void SaveTesterJournal()
    {
        if (_shownJournal == null) return;
        _journalStatus = _shownJournal.ExportFile(_journalFilter, AppVersionText) is { } path
            ? "сохранено: " + path
            : "не удалось сохранить";
        RefreshTesterJournal();
    }

    [RelayCommand]
    private void OpenTesterJournalFolder()
    {
        if (_shownJournal?.Dir is not { } dir) return;
        Directory.CreateDirectory(dir);
        OpenInBrowser(dir);
    }

    /// <summary>Empties the journal: memory and its files.</summary>
    [RelayCommand]
    private void ClearTesterJournal()
    {
        if (_shownJournal == null) return;
        _shownJournal.Clear();
        _journalStatus = "очищено";
        RefreshTesterJournal();
    }

    /// <summary>Entries come from any thread; a burst of them refreshes the open page once.</summary>
    private void OnTesterJournalEntryAdded(JournalEntry entry)
    {
        if (Interlocked.Exchange(ref _journalRefreshQueued, 1) == 1) return;
        Dispatcher.UIThread.Post(() =>
        {
            Volatile.Write(ref _journalRefreshQueued, 0);
            if (IsTesterJournalVisible) RefreshTesterJournal();
        });
    }

    private void RefreshTesterJournal()
    {
        var entries = _shownJournal?.Filtered(_journalFilter) ?? [];
        TesterJournalEntries.Clear();
        foreach (var e in entries) TesterJournalEntries.Add(e);
        IsTesterJournalEmpty = entries.Count == 0;
        TesterJournalSummary = $"{JournalFilter.LabelOf(_journalFilter)} · записей: {entries.Count}"
            + (_journalStatus != null ? " · " + _journalStatus : "");
    }
}
