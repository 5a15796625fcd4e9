/*
 * Edits prize board presets: it loads every preset from the database service into Presets, copies
 * the selected one into the Edit fields and EditableSlots rows, and builds a new preset from those
 * fields when saving or duplicating. The slot commands change the rows and then call
 * ReindexAndSortSlots, which keeps the rows ordered by amount, numbered from 1 and split into low
 * and high halves. After each database write, LoadPresets reloads the list and reselects by id.
 * The onPresetsChanged callback then receives that id, and notify receives a status message.
 * Changing SelectedPreset overwrites any unsaved edits.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DealOrNoDeal.Models;
using DealOrNoDeal.Services;

namespace DealOrNoDeal.ViewModels;

public partial class PrizeBoardEditorViewModel : ObservableObject
{
    private readonly IDealDatabaseService _db;
    /// <summary>
    /// Callbacks from the owner: notify shows status text, onPresetsChanged receives the id that
    /// ends up selected, and onLaunchPreset receives the preset a game should start with.
    /// </summary>
    private readonly Action<string> _notify;
    private readonly Action<long> _onPresetsChanged;
    private readonly Action<PrizeBoardPreset> _onLaunchPreset;

    public ObservableCollection<PrizeBoardPreset> Presets { get; } = new();
    public ObservableCollection<EditablePrizeRow> EditableSlots { get; } = new();

    [ObservableProperty] private PrizeBoardPreset? _selectedPreset;
    [ObservableProperty] private string _editName = string.Empty;
    [ObservableProperty] private string _editDescription = string.Empty;
    [ObservableProperty] private string _editCurrencySymbol = "$";
    [ObservableProperty] private bool _editIsDefault;
    [ObservableProperty] private string _editRoundScheduleText = "6, 5, 4, 3, 2, 1, 1, 1, 1";
    [ObservableProperty] private string _scaleTopPrizeInput = "1000";
    [ObservableProperty] private string _slotCountSummary = "26 Cases";

    public PrizeBoardEditorViewModel(
        IDealDatabaseService db,
        Action<string> notify,
        Action<long> onPresetsChanged,
        Action<PrizeBoardPreset> onLaunchPreset)
    {
        _db = db;
        _notify = notify;
        _onPresetsChanged = onPresetsChanged;
        _onLaunchPreset = onLaunchPreset;
        // Runs after all fields are assigned, because selecting a preset triggers
        // OnSelectedPresetChanged, which fills the editor.
        LoadPresets();
    }

    public void LoadPresets(long? selectId = null)
    {
        // The id to reselect comes from the argument first, then the current selection, then 0. If
        // none of these matches, the default preset is chosen, then the first one; an empty list
        // leaves SelectedPreset null.
        var target = selectId ?? SelectedPreset?.Id ?? 0L;
        var list = _db.GetAllPresets();
        Presets.Clear();
        foreach (var p in list) Presets.Add(p);

        // When the chosen object differs from the current one, the generated setter calls
        // OnSelectedPresetChanged, which replaces every edit field and row.
        SelectedPreset = Presets.FirstOrDefault(p => p.Id == target)
            ?? Presets.FirstOrDefault(p => p.IsDefault)
            ?? Presets.FirstOrDefault();
    }

    partial void OnSelectedPresetChanged(PrizeBoardPreset? value)
    {
        // A null selection, as with an empty list, leaves the previous edit fields and rows
        // untouched.
        if (value == null) return;
        EditName = value.Name;
        EditDescription = value.Description;
        EditCurrencySymbol = value.CurrencySymbol;
        EditIsDefault = value.IsDefault;
        EditRoundScheduleText = string.Join(", ", value.RoundSchedule);
        // Invariant culture matches the invariant parse in ScaleBoardToTopPrize.
        ScaleTopPrizeInput = value.TopPrize.ToString(CultureInfo.InvariantCulture);

        EditableSlots.Clear();
        // Rows keep their stored order here. The first Count/2 rows are low: with 7 slots, half is
        // 3, so rows 1–3 are low and rows 4–7 are high.
        var half = value.Slots.Count / 2;
        for (var i = 0; i < value.Slots.Count; i++)
        {
            var s = value.Slots[i];
            EditableSlots.Add(new EditablePrizeRow
            {
                SlotNumber = i + 1,
                TierLabel = i < half ? "LOW (Left)" : "HIGH (Right)",
                Amount = s.Amount,
                CustomLabel = s.CustomLabel
            });
        }
        UpdateSlotSummary();
    }

    [RelayCommand]
    private void CreateNewPreset()
    {
        // Slots are copied into new objects, so later edits cannot change the built-in template.
        // The round schedule is built for 26 cases whatever the template's slot count.
        var template = PrizeBoardPreset.CreateBuiltInPresets()[1];
        var clone = new PrizeBoardPreset
        {
            Name = $"Custom Board ({DateTime.Now:MMM d})",
            Description = "Custom DJ prize board saved in SQLite.",
            CurrencySymbol = "$",
            IsDefault = false,
            IsBuiltIn = false,
            Slots = template.Slots.Select(s => new PrizeSlotDefinition
            {
                SortOrder = s.SortOrder,
                Amount = s.Amount,
                CustomLabel = s.CustomLabel
            }).ToList(),
            RoundSchedule = PrizeBoardPreset.BuildDefaultRoundSchedule(26)
        };
        // The id returned by SavePreset is used both to reselect the new preset and to report it
        // to the owner.
        var newId = _db.SavePreset(clone);
        LoadPresets(newId);
        _onPresetsChanged(newId);
        _notify($"Created new prize board '{clone.Name}'. Customize amounts and save!");
    }

    [RelayCommand]
    private void DuplicateSelectedPreset()
    {
        if (SelectedPreset == null) return;
        // Built from the editor, so the copy carries any unsaved edits and an Id of 0 instead of
        // the source's id.
        var current = BuildPresetFromEditor(asNewCopy: true);
        current.Name = $"{current.Name} (Copy)";
        current.IsDefault = false;
        current.IsBuiltIn = false;
        var newId = _db.SavePreset(current);
        LoadPresets(newId);
        _onPresetsChanged(newId);
        _notify($"Duplicated preset as '{current.Name}'.");
    }

    [RelayCommand]
    private void DeleteSelectedPreset()
    {
        if (SelectedPreset == null) return;
        var name = SelectedPreset.Name;
        var result = MessageBox.Show($"Delete prize board '{name}'? This cannot be undone.",
            "Deal or No Deal", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;

        // When DeletePreset returns false, nothing is reloaded and the selection stays as it was.
        if (_db.DeletePreset(SelectedPreset.Id))
        {
            // No id is passed here, because the current selection still points at the deleted
            // preset. The lookup then falls back to the default preset or the first one.
            LoadPresets();
            // Reports the newly selected id, or 0 when no presets remain.
            _onPresetsChanged(SelectedPreset?.Id ?? 0);
            _notify($"Deleted prize board '{name}'.");
        }
        else
        {
            _notify("Cannot delete the last remaining prize board preset.");
        }
    }

    [RelayCommand]
    private void SetAsDefault()
    {
        if (SelectedPreset == null) return;
        _db.SetDefaultPreset(SelectedPreset.Id);
        // Reloads so the IsDefault flags shown in the list and editor match the database.
        LoadPresets(SelectedPreset.Id);
        _onPresetsChanged(SelectedPreset.Id);
        _notify($"'{SelectedPreset.Name}' is now the default board for new games!");
    }

    [RelayCommand]
    private void AddTwoSlots()
    {
        if (EditableSlots.Count >= 26)
        {
            _notify("Maximum supported board size is 26 cases.");
            return;
        }
        // New rows always sit above the current top. With a top of 1000, the new rows are 1250 and
        // 1500; an empty board seeds them at 125 and 150.
        var maxAmount = EditableSlots.Count > 0 ? EditableSlots.Max(r => r.Amount) : 100m;
        EditableSlots.Add(new EditablePrizeRow { Amount = Math.Round(maxAmount * 1.25m, 2) });
        EditableSlots.Add(new EditablePrizeRow { Amount = Math.Round(maxAmount * 1.50m, 2) });
        ReindexAndSortSlots();
        // Replaces any custom schedule text with the default schedule for the new count.
        EditRoundScheduleText = string.Join(", ", PrizeBoardPreset.BuildDefaultRoundSchedule(EditableSlots.Count));
    }

    [RelayCommand]
    private void RemoveTwoSlots()
    {
        // Removal is blocked at 6 rows, so 8 rows can shrink to 6 but no further.
        if (EditableSlots.Count <= 6)
        {
            _notify("Minimum supported board size is 6 cases.");
            return;
        }
        // Remove from expensive/top slots to preserve proportional low-value floor
        EditableSlots.Remove(EditableSlots.MaxBy(r => r.Amount)!);
        EditableSlots.Remove(EditableSlots.MaxBy(r => r.Amount)!);
        ReindexAndSortSlots();
        EditRoundScheduleText = string.Join(", ", PrizeBoardPreset.BuildDefaultRoundSchedule(EditableSlots.Count));
    }

    [RelayCommand]
    private void SortAscending()
    {
        ReindexAndSortSlots();
        _notify("Sorted prize slots from lowest to highest.");
    }

    [RelayCommand]
    private void ScaleBoardToTopPrize()
    {
        // Strips "$" and commas first, so "$1,000,000" parses as 1000000. Null or empty input
        // fails the parse and shows the message.
        if (!decimal.TryParse(ScaleTopPrizeInput?.Replace("$", "").Replace(",", "").Trim(),
                NumberStyles.Any, CultureInfo.InvariantCulture, out var targetTop) || targetTop <= 0)
        {
            _notify("Enter a valid positive top prize amount to scale.");
            return;
        }

        var currentTop = EditableSlots.Count > 0 ? EditableSlots.Max(r => r.Amount) : 0m;
        // An empty or all-zero board returns silently, which avoids dividing by zero.
        if (currentTop <= 0) return;

        // Scaling a top of 1000 to 5000 gives a multiplier of 5: 0.01 becomes 0.05, and 2.5
        // becomes 12.5, which Math.Round's default to-even rounding turns into 12.
        var multiplier = targetTop / currentTop;
        foreach (var row in EditableSlots)
        {
            var scaled = row.Amount * multiplier;
            // Keep professional rounding: whole numbers for large values, 2 decimals for small
            if (targetTop >= 1000 && scaled >= 10)
                row.Amount = Math.Round(scaled, 0);
            else if (scaled >= 1)
                row.Amount = Math.Round(scaled, 2);
            else
                row.Amount = Math.Max(0.01m, Math.Round(scaled, 2));
        }
        ReindexAndSortSlots();
        _notify($"Scaled all {EditableSlots.Count} slots proportionally to top prize {CurrencyFormatter.Format(targetTop, EditCurrencySymbol)}.");
    }

    [RelayCommand]
    private void ResetRoundSchedule()
    {
        EditRoundScheduleText = string.Join(", ", PrizeBoardPreset.BuildDefaultRoundSchedule(EditableSlots.Count));
    }

    [RelayCommand]
    private void SavePreset()
    {
        // Saving needs at least 4 rows, even though the add and remove commands work within 6 to
        // 26.
        if (EditableSlots.Count < 4)
        {
            _notify("A prize board needs at least 4 slots.");
            return;
        }
        var preset = BuildPresetFromEditor(asNewCopy: false);
        var id = _db.SavePreset(preset);
        LoadPresets(id);
        _onPresetsChanged(id);
        _notify($"Saved prize board '{preset.Name}' ({preset.CaseCount} cases) to database.");
    }

    [RelayCommand]
    private void SaveAndLaunchGame()
    {
        // Unlike SavePreset, this command returns without any message when there are too few rows.
        if (EditableSlots.Count < 4) return;
        var preset = BuildPresetFromEditor(asNewCopy: false);
        var id = _db.SavePreset(preset);
        LoadPresets(id);
        _onPresetsChanged(id);
        // The preset is re-read from the database so the game starts from the stored copy. The
        // built object is used if that lookup returns null.
        var saved = _db.GetPresetById(id) ?? preset;
        _onLaunchPreset(saved);
    }

    private PrizeBoardPreset BuildPresetFromEditor(bool asNewCopy)
    {
        // Rows are sorted by amount and given 0-based SortOrder values. Negative amounts are
        // clamped to 0, and labels are trimmed.
        var slots = EditableSlots
            .OrderBy(r => r.Amount)
            .Select((r, i) => new PrizeSlotDefinition
            {
                SortOrder = i,
                Amount = Math.Max(0m, r.Amount),
                CustomLabel = r.CustomLabel?.Trim() ?? string.Empty
            })
            .ToList();

        var schedule = ParseSchedule(EditRoundScheduleText, slots.Count);
        return new PrizeBoardPreset
        {
            Id = asNewCopy ? 0 : SelectedPreset?.Id ?? 0,
            Name = string.IsNullOrWhiteSpace(EditName) ? "Custom Board" : EditName.Trim(),
            Description = EditDescription?.Trim() ?? string.Empty,
            CurrencySymbol = string.IsNullOrWhiteSpace(EditCurrencySymbol) ? "$" : EditCurrencySymbol.Trim(),
            IsDefault = !asNewCopy && EditIsDefault,
            IsBuiltIn = asNewCopy ? false : (SelectedPreset?.IsBuiltIn ?? false),
            Slots = slots,
            RoundSchedule = schedule
        };
    }

    private static List<int> ParseSchedule(string? text, int caseCount)
    {
        if (string.IsNullOrWhiteSpace(text))
            return PrizeBoardPreset.BuildDefaultRoundSchedule(caseCount);
        // Commas, spaces, semicolons and hyphens all act as separators, and non-numeric or
        // non-positive parts are dropped: "6, 5; x 4-0" gives [6, 5, 4]. The total is not compared
        // with caseCount, which is used only for the default schedule.
        var parsed = text.Split([',', ' ', ';', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Select(s => int.TryParse(s.Trim(), out var n) && n > 0 ? n : 0)
            .Where(n => n > 0)
            .ToList();
        return parsed.Count > 0 ? parsed : PrizeBoardPreset.BuildDefaultRoundSchedule(caseCount);
    }

    private void ReindexAndSortSlots()
    {
        // OrderBy is stable, so rows with equal amounts keep their current relative order.
        var ordered = EditableSlots.OrderBy(r => r.Amount).ToList();
        EditableSlots.Clear();
        var half = ordered.Count / 2;
        for (var i = 0; i < ordered.Count; i++)
        {
            ordered[i].SlotNumber = i + 1;
            ordered[i].TierLabel = i < half ? "LOW (Left)" : "HIGH (Right)";
            EditableSlots.Add(ordered[i]);
        }
        UpdateSlotSummary();
    }

    private void UpdateSlotSummary()
    {
        var top = EditableSlots.Count > 0 ? EditableSlots.Max(r => r.Amount) : 0m;
        // The summary is recomputed only when this method runs, using the currency symbol current
        // at that moment.
        SlotCountSummary = $"{EditableSlots.Count} Cases • Top Prize {CurrencyFormatter.Format(top, EditCurrencySymbol)}";
    }
}
