using CommunityToolkit.Mvvm.ComponentModel;

namespace DealOrNoDeal.Models;

/// <summary>
/// Represents one of the briefcases during a Deal or No Deal session.
/// Tracks the hidden value and display state (opened / still in play).
/// </summary>
public partial class BriefcaseItem : ObservableObject
{
    [ObservableProperty]
    private int _caseNumber;

    /// <summary>
    /// Both display strings are computed from this amount. Without these notifications, bound
    /// labels keep showing the old figure after a change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedValue))]
    [NotifyPropertyChangedFor(nameof(FullDisplayValue))]
    private decimal _amount;

    [ObservableProperty]
    private PrizeTier _tier;

    /// <summary>
    /// Only this flag raises a change here. OpenedInRound is set on its own, and nothing here keeps
    /// the two in step.
    /// </summary>
    [ObservableProperty]
    private bool _isOpened;

    /// <summary>The contestant's briefcase.</summary>
    [ObservableProperty]
    private bool _isContestantCase;

    /// <summary>Host has staged this case for the active reveal.</summary>
    [ObservableProperty]
    private bool _isStagedForReveal;

    /// <summary>Case the contestant can switch to at the end of the game.</summary>
    [ObservableProperty]
    private bool _isFinalOtherCase;

    /// <summary>Round number in which this case was opened (null if still unopened).</summary>
    [ObservableProperty]
    private int? _openedInRound;

    /// <summary>Optional custom label shown together with the formatted amount.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FullDisplayValue))]
    private string _customLabel = string.Empty;

    /// <summary>Currency symbol applied for this session (inherited from preset).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormattedValue))]
    [NotifyPropertyChangedFor(nameof(FullDisplayValue))]
    private string _currencySymbol = "$";

    /// <summary>Prize amount formatted for the active preset currency.</summary>
    public string FormattedValue => CurrencyFormatter.Format(Amount, CurrencySymbol);

    /// <summary>Combined display: combines any custom label with the formatted amount.</summary>
    public string FullDisplayValue =>
        CurrencyFormatter.FormatWithLabel(Amount, CustomLabel, CurrencySymbol);
}
