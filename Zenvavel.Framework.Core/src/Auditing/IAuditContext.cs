namespace Zenvavel.Framework.Core.Auditing;

/// <summary>Details of the current request that audit records carry.</summary>
public interface IAuditContext
{
    /// <summary>The client's IP address.</summary>
    string? IpAddress { get; }

    /// <summary>The client's user agent.</summary>
    string? UserAgent { get; }

    /// <summary>An id that ties together the records of one request or operation.</summary>
    string? CorrelationId { get; }
}
