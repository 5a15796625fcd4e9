/*
 * Declares the storage calls the rest of the app relies on: prize board presets with a single
 * default, saved games with their snapshots, history stats and CSV export, the settings record,
 * and the contestant applicant list used by the draw.
 */
using DealOrNoDeal.Models;

namespace DealOrNoDeal.Services;

/// <summary>The local SQLite store: prize boards, saved games, settings and contestant applicants.</summary>
public interface IDealDatabaseService
{
    string DatabasePath { get; }
    void Initialize();
    List<PrizeBoardPreset> GetAllPresets();
    PrizeBoardPreset? GetPresetById(long id);
    PrizeBoardPreset GetActiveDefaultPreset();
    long SavePreset(PrizeBoardPreset preset);
    void SetDefaultPreset(long presetId);
    bool DeletePreset(long presetId);
    long SaveGame(SavedGameRecord record);
    List<SavedGameRecord> GetSavedGames(string? searchQuery = null, bool? completedOnly = null);
    SavedGameRecord? GetSavedGameById(long id);
    bool DeleteSavedGame(long id);
    GameHistoryStats GetHistoryStats();
    string ExportHistoryToCsv(IEnumerable<SavedGameRecord> records);
    DealSettings LoadSettings();
    void SaveSettings(DealSettings settings);
    List<ContestantApplicant> GetApplicants();
    /// <summary>
    /// Returns null for a blank name, and for a name already stored it returns the stored applicant
    /// with alreadyExists set; the draw view model picks its messages by telling these two cases
    /// apart.
    /// </summary>
    ContestantApplicant? AddApplicant(string rawName, string source, out bool alreadyExists);
    void UpdateApplicant(ContestantApplicant applicant);
    bool DeleteApplicant(long id);
    void ClearApplicants(bool drawnWinnersOnly = false);
}
