namespace DealOrNoDeal.Models;

/// <summary>One expandable section in the Help viewer.</summary>
public class HelpTopic
{
    public string Title { get; set; } = string.Empty;
    /// <summary>
    /// A hex colour string. The default matches the venue brand colour default.
    /// </summary>
    public string AccentColor { get; set; } = "#F59E0B";
    public string Summary { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
