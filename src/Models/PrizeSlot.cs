/*
 * Defines the data for one prize board slot. PrizeSlotDefinition is a plain settings record, and
 * PrizeSlot is an observable view object whose text properties are computed through
 * CurrencyFormatter.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace DealOrNoDeal.Models
{
    /// <summary>
    /// Plain data with no change notification, holding the order, amount and optional label of a
    /// slot.
    /// </summary>
    public class PrizeSlotDefinition
    {
        public int SortOrder { get; set; }
        public decimal Amount { get; set; }
        public string CustomLabel { get; set; } = string.Empty;
    }

    /// <summary>Prize / banker board slot with tier and elimination state.</summary>
    public partial class PrizeSlot : ObservableObject
    {
        [ObservableProperty] private int _sortOrder;

        /// <summary>
        /// Changing the amount raises change events for the computed FormattedAmount and
        /// DisplayText, so bound views refresh without extra calls.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FormattedAmount))]
        [NotifyPropertyChangedFor(nameof(DisplayText))]
        private decimal _amount;

        /// <summary>
        /// Changing the label refreshes DisplayText and HasCustomLabel.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayText))]
        [NotifyPropertyChangedFor(nameof(HasCustomLabel))]
        private string _customLabel = string.Empty;

        /// <summary>
        /// Changing the symbol refreshes both formatted texts.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(FormattedAmount))]
        [NotifyPropertyChangedFor(nameof(DisplayText))]
        private string _currencySymbol = "$";

        [ObservableProperty] private PrizeTier _tier;
        [ObservableProperty] private bool _isEliminated;
        [ObservableProperty] private bool _isPendingElimination;
        [ObservableProperty] private bool _isJustRevealed;

        public bool HasCustomLabel => !string.IsNullOrWhiteSpace(CustomLabel);

        public string FormattedAmount =>
            CurrencyFormatter.Format(Amount, CurrencySymbol);

        /// <summary>
        /// Combines the amount, label and symbol through FormatWithLabel, so an amount of zero or
        /// below with a label shows only that label.
        /// </summary>
        public string DisplayText =>
            CurrencyFormatter.FormatWithLabel(Amount, CustomLabel, CurrencySymbol);
    }
}
