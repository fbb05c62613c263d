namespace Zenvavel.Framework.Core.Updates;

public enum SiteCheckpointResult
{
    Accepted,
    /// <summary>The lease would move the checkpoint backwards, or is malformed.</summary>
    Rejected,
    /// <summary>The checkpoint cannot be trusted or written.</summary>
    Unavailable,
}
