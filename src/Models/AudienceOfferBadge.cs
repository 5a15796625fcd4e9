namespace DealOrNoDeal.Models;

/// <summary>One offer in the audience board's previous offers strip.</summary>
public class AudienceOfferBadge
{
    public int RoundNumber { get; set; }
    public string RoundLabel { get; set; } = string.Empty;
    public string FormattedAmount { get; set; } = string.Empty;
    public string Decision { get; set; } = string.Empty;
    public bool IsDealAccepted { get; set; }
    public bool IsWhatIf { get; set; }
    public bool IsHighestOffer { get; set; }
}
