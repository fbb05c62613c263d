using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Content.Domain;

/// <summary>
/// One reference-data redirect; site-scoped and cacheable, so the front page looks them up
/// rather than the page tree (see <see cref="Zenvavel.Framework.Web.Content.IRedirectResolver"/>).
/// </summary>
public sealed class RedirectRule : Entity, IAuditable, ISiteScoped
{
    /// <summary>
    /// Compared exactly in ResolveAsync, so it has to be stored in the same form as the incoming
    /// request path.
    /// </summary>
    public required string FromPath { get; set; }

    public required string ToPath { get; set; }

    /// <summary>
    /// Both default to true, so a new rule is a permanent redirect that keeps the query unless set
    /// otherwise.
    /// </summary>
    public bool IsPermanent { get; set; } = true;

    public bool PreserveQueryString { get; set; } = true;

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }
}
