namespace Zenvavel.Framework.Core.Mobile;

/// <summary>The colour of a notification badge.</summary>
public enum MobileBadgeTone
{
}

/// <summary>The latest event a notification source reports.</summary>
public sealed record MobileNotificationEvent;

/// <summary>A kind of notification the app can show and the operator can switch on or off.</summary>
public sealed record MobileNotificationSourceDescriptor
{
    /// <summary>Url-safe and unique; the app stores the operator's choice under it.</summary>
    public required string Key { get; init; }

    public required string Title { get; init; }

    /// <summary>Who may see the source's badge.</summary>
    public required string Permission { get; init; }

    public int Order { get; init; }
}
