using Zenvavel.Framework.Core.Auditing;

namespace Zenvavel.Framework.Infrastructure.Auditing;

/// <summary>
/// Default scoped implementation of <see cref="IAuditContext"/>. A host (or test) assigns the properties
/// directly.
/// </summary>
public sealed class AuditContext : IAuditContext
{
    /// <inheritdoc />
    public string? IpAddress { get; set; }

    /// <inheritdoc />
    public string? UserAgent { get; set; }

    /// <inheritdoc />
    public string? CorrelationId { get; set; }
}
