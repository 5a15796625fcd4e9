/*
 * Backs a saved-games history view. It lists records from the database service, narrowed by search
 * text and a three-way filter, and shows aggregate stats from the same service. Changing the
 * search text or filter calls Refresh, which reloads the list and stats and tries to keep the same
 * game selected by Id. Selecting a game re-reads its full record and fills the offer and event
 * lists from its deserialized snapshot. Results and errors reach the user through the injected
 * notify callback.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;

namespace DealOrNoDeal.ViewModels;

public partial class HistoryViewModel : ObservableObject
{
    private readonly IDealDatabaseService _db;
    private readonly Action<SavedGameRecord> _onResumeGame;
    private readonly Action<string> _notify;

    public ObservableCollection<SavedGameRecord> Games { get; } = new();
    public ObservableCollection<BankerOfferRecord> SelectedGameOffers { get; } = new();
    public ObservableCollection<GameEventEntry> SelectedGameEvents { get; } = new();

    [ObservableProperty]
    private SavedGameRecord? _selectedGame;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private int _filterIndex;

    [ObservableProperty]
    private string _selectedNotes = string.Empty;

    [ObservableProperty]
    private int _totalCompletedGames;

    [ObservableProperty]
    private int _inProgressSaves;

    [ObservableProperty]
    private string _biggestPayoutText = "$0";

    [ObservableProperty]
    private string _totalPayoutsText = "$0";

    [ObservableProperty]
    private string _topWinnerName = "—";

    [ObservableProperty]
    private string _dealsRatioText = "0 Deals / 0 To End";

    public HistoryViewModel(IDealDatabaseService db, Action<SavedGameRecord> onResumeGame, Action<string> notify)
    {
        _db = db;
        _onResumeGame = onResumeGame;
        _notify = notify;
        // Runs only after the fields are assigned, because Refresh and the selection handler it
        // triggers both use _db.
        Refresh();
    }

    [RelayCommand]
    public void Refresh()
    {
        var prevId = SelectedGame?.Id;
        
        // Index 1 maps to false and 2 to true; 0 or any other value maps to null, which is passed
        // on as the filter argument.
        bool? filter = FilterIndex switch
        {
            1 => false,
            2 => true,
            _ => null,
        };

        var all = _db.GetSavedGames(SearchQuery, filter);
        Games.Clear();
        foreach (var g in all)
        {
            Games.Add(g);
        }

        // Calculate Hall of Fame & Stats
        var stats = _db.GetHistoryStats();
        TotalCompletedGames = stats.TotalCompletedGames;
        InProgressSaves = stats.InProgressSaves;
        BiggestPayoutText = CurrencyFormatter.Format(stats.BiggestPayout, "$");
        TotalPayoutsText = CurrencyFormatter.Format(stats.TotalPayouts, "$");
        TopWinnerName = stats.TopWinnerName;
        DealsRatioText = $"{stats.DealsTaken} Deals • {stats.PlayedToEnd} Played Out";

        // The game with the remembered Id is re-selected if it is still listed; otherwise the
        // first row is selected, or null when the list is empty.
        if (prevId.HasValue)
        {
            SelectedGame = Games.FirstOrDefault(g => g.Id == prevId.Value) ?? Games.FirstOrDefault();
        }
        else
        {
            SelectedGame = Games.FirstOrDefault();
        }
    }

    [RelayCommand]
    private void ResumeOrLoadSelected()
    {
        if (SelectedGame is null) return;
        // Re-fetches by Id instead of using the list row, so a record removed since the list
        // loaded produces a message rather than a resume.
        var full = _db.GetSavedGameById(SelectedGame.Id);
        if (full is null)
        {
            _notify("That saved game no longer exists.");
            return;
        }
        _onResumeGame(full);
    }

    [RelayCommand]
    private void SaveSelectedNotes()
    {
        if (SelectedGame is null) return;
        var full = _db.GetSavedGameById(SelectedGame.Id);
        if (full is null) return;

        // The notes are written onto the freshly fetched record before saving, then copied to the
        // list row so the visible item matches without a reload.
        full.Notes = SelectedNotes;
        _db.SaveGame(full);
        SelectedGame.Notes = SelectedNotes;
        _notify("Updated game notes in database.");
    }

    [RelayCommand]
    private void DeleteSelected()
    {
        if (SelectedGame is null) return;
        
        var title = SelectedGame.SaveTitle;
        var confirm = System.Windows.MessageBox.Show(
            $"Delete saved game '{title}'? This cannot be undone.",
            "Deal or No Deal",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Any answer other than Yes cancels the delete.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // The list is refreshed and the message shown only when the service reports success; a
        // false result ends the command without any message.
        if (_db.DeleteSavedGame(SelectedGame.Id))
        {
            Refresh();
            _notify($"Deleted saved game '{title}'.");
        }
    }

    [RelayCommand]
    private void ExportCsv()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export Deal or No Deal Game History",
            Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*",
            FileName = $"DealOrNoDeal_History_{DateTime.Now:yyyyMMdd}.csv"
        };

        if (dialog.ShowDialog() == true)
        {
            try
            {
                // Only the rows currently in Games are exported, so the active search and filter
                // also limit the CSV.
                var csvContent = _db.ExportHistoryToCsv(Games);
                // Any existing file is overwritten, and a failure here or in the export call is
                // caught below and reported through notify.
                System.IO.File.WriteAllText(dialog.FileName, csvContent);
                _notify($"Exported {Games.Count} game records to {System.IO.Path.GetFileName(dialog.FileName)}.");
            }
            catch (Exception ex)
            {
                _notify($"Export failed: {ex.Message}");
            }
        }
    }

    partial void OnSelectedGameChanged(SavedGameRecord? value)
    {
        SelectedGameOffers.Clear();
        SelectedGameEvents.Clear();
        // The details are cleared and the notes reset first, so a null selection, a missing record
        // or an unreadable snapshot leaves the detail lists empty.
        SelectedNotes = value?.Notes ?? string.Empty;
        if (value is null) return;

        var full = _db.GetSavedGameById(value.Id);
        if (full is null) return;

        var snapshot = DealGameEngine.DeserializeSnapshot(full.SnapshotJson);
        if (snapshot is null) return;

        foreach (var o in snapshot.OfferHistory) SelectedGameOffers.Add(o);
        foreach (var e in snapshot.EventLog) SelectedGameEvents.Add(e);
    }

    /// <summary>
    /// Each change of the search text reloads the list and stats from the database.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => Refresh();

    partial void OnFilterIndexChanged(int value) => Refresh();
}
