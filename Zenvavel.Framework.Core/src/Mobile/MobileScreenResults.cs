namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A dashboard screen's figures over the asked window.</summary>
public sealed record MobileDashboardSnapshot;

/// <summary>One record as a record screen shows it.</summary>
public sealed record MobileRecordDetail(
    string Id,
    string Title,
    string Subtitle,
    MobileRecordSchema Schema,
    IReadOnlyDictionary<string, object> Values,
    IReadOnlyDictionary<string, string> Labels);

/// <summary>The media a row carries, for the app to play.</summary>
public sealed record MobileMedia;

/// <summary>A reply the app posts to a thread.</summary>
public sealed record MobileThreadSend
{
    public string? Text { get; init; }

    /// <summary>An internal note rather than a reply the other side sees; unset counts as internal.</summary>
    public bool? Internal { get; init; }
}

/// <summary>What running a screen action did.</summary>
public sealed record MobileActionOutcome;

/// <summary>What an upload screen accepts.</summary>
public sealed record MobileUploadSchema;

/// <summary>A started upload session.</summary>
public sealed record MobileUploadTicket;

/// <summary>How much of an upload has arrived.</summary>
public sealed record MobileUploadProgress;

/// <summary>A finished upload and the record it made.</summary>
public sealed record MobileUploadCompletion(string RecordId);
