/*
 * A stored email template, identified by a key plus a culture, whose subject and HTML body carry
 * {{token}} placeholders, along with creation and modification timestamps and user ids.
 */
using Zenvavel.Framework.Core.Domain;

namespace Zenvavel.Platform.Features.Notifications.Domain;

public sealed class NotificationTemplate : Entity, IAuditable, ISiteScoped
{
    public required string Key { get; set; }

    public required string Culture { get; set; }

    public required string Subject { get; set; }

    public required string Body { get; set; }

    public DateTimeOffset CreatedOnUtc { get; set; }

    public Guid? CreatedById { get; set; }

    public DateTimeOffset? ModifiedOnUtc { get; set; }

    public Guid? ModifiedById { get; set; }
}
