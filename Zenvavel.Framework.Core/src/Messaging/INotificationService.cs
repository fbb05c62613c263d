using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Messaging;

/// <summary>Sends notifications rendered from the site's stored templates.</summary>
public interface INotificationService
{
    /// <summary>
    /// Renders the template <paramref name="templateKey"/> (in <paramref name="culture"/>, else the
    /// default culture) with <paramref name="tokens"/> and queues it to <paramref name="toEmail"/>.
    /// </summary>
    Task<Result> SendEmailAsync(string templateKey, string toEmail, IReadOnlyDictionary<string, string>? tokens = null,
        string? culture = null, CancellationToken cancellationToken = default);
}

/// <summary>Lists the stored notification templates, one per key.</summary>
public interface INotificationTemplateDirectory
{
    Task<IReadOnlyList<NotificationTemplateDirectoryItem>> GetAllAsync(CancellationToken cancellationToken = default);
}

public sealed record NotificationTemplateDirectoryItem(string Key, string Subject, string Culture);
