using DealOrNoDeal.Models;

namespace DealOrNoDeal.Services;

/// <summary>
/// Carries the result of a single player case selection.
/// </summary>
public sealed record CaseRevealEventArgs(
    int CaseNumber,
    decimal Amount,
    string CustomLabel,
    string CurrencySymbol,
    PrizeTier Tier,
    bool IsTopPrize,
    bool IsContestantCase,
    bool TriggeredBankerCall,
    bool TriggeredProveoutOffer = false);
