namespace Zenvavel.Platform.Features.Sms.Domain;

/// <summary>How a campaign builds its messages.</summary>
public enum SmsCampaignMode
{
    /// <summary>Fixed text with optional per-recipient substitutions.</summary>
    Template = 0,

    /// <summary>Free text with no fixed template.</summary>
    FreeText = 1,
}
