namespace DealOrNoDeal.Models;

/// <summary>One name in the contestant draw, entered by the host or from a phone.</summary>
public class ContestantApplicant
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>"Host" for names typed in, "Phone" for the sign-up portal.</summary>
    public string Source { get; set; } = "Host";
    public bool IsEligible { get; set; } = true;
    public bool HasWon { get; set; }
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>What the phone sign-up page (/api/apply-info) shows.</summary>
public class ApplicantPortalInfo
{
    public bool IsOpen { get; set; }
    public string VenueName { get; set; } = string.Empty;
    public string VenueTagline { get; set; } = string.Empty;
    public string VenueLogoDataUri { get; set; } = string.Empty;
    public string VenueBrandColorHex { get; set; } = "#F59E0B";
    public string HostName { get; set; } = string.Empty;
    public string EditionBadge { get; set; } = string.Empty;
    public string TopPrize { get; set; } = string.Empty;
    public int ApplicantCount { get; set; }
}

/// <summary>The answer to a phone sign-up (/api/apply).</summary>
public class ApplicantSubmitResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = string.Empty;
    public string FormattedName { get; set; } = string.Empty;
}
