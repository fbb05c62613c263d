/*
 * Finds a template by key, preferring the requested culture and falling back to the configured
 * default. It fills the template's {{token}} placeholders and enqueues a SendEmailJob instead of
 * sending directly. The subject receives raw token values and the body receives HTML-encoded ones.
 * A missing template yields a failure Result; success means only that the job was queued.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Options;
using Zenvavel.Framework.Infrastructure.Messaging;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Notifications.Domain;

namespace Zenvavel.Platform.Features.Notifications.Services;

internal sealed class NotificationService(
    PlatformDbContext dbContext,
    IJobService jobs,
    IOptions<ZenvavelOptions> options) : INotificationService
{
    public async Task<Result> SendEmailAsync(string templateKey, string toEmail, IReadOnlyDictionary<string, string>? tokens = null, string? culture = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(templateKey);
        ArgumentException.ThrowIfNullOrEmpty(toEmail);

        // When no culture is passed, both variables hold the default, so only default-culture rows
        // can match.
        var requestedCulture = culture ?? options.Value.DefaultCulture;
        var defaultCulture = options.Value.DefaultCulture;

        // Both cultures are fetched and the requested one sorts first. For example, requesting
        // "fr" with default "en" returns the fr row if it exists, else the en row. The unique key
        // and culture index keeps each culture to one row.
        var template = await dbContext.Set<NotificationTemplate>()
            .AsNoTracking()
            .Where(candidate => candidate.Key == templateKey && (candidate.Culture == requestedCulture || candidate.Culture == defaultCulture))
            .OrderBy(candidate => candidate.Culture == requestedCulture ? 0 : 1)
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);

        if (template is null)
        {
            return Result.Failure(new Error("notification.template_missing", $"No template '{templateKey}' was found."));
        }

        // The subject is rendered with raw token values. Only the HTML body gets encoded values,
        // so a value such as "a&b" stays literal in the subject and becomes "a&amp;b" in the body.
        var subject = Render(template.Subject, tokens);
        var body = Render(template.Body, HtmlEncodeValues(tokens));

        jobs.Enqueue<SendEmailJob, SendEmailJobArgs>(SendEmailJobArgs.From(new EmailMessage([toEmail], subject, body)));

        return Result.Success();
    }

    /// <summary>
    /// Builds a new dictionary with encoded values. Null tokens stay null, which makes Render
    /// return the body unchanged.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? HtmlEncodeValues(IReadOnlyDictionary<string, string>? tokens) =>
        tokens?.ToDictionary(pair => pair.Key, pair => WebUtility.HtmlEncode(pair.Value), StringComparer.Ordinal);

    private static string Render(string template, IReadOnlyDictionary<string, string>? tokens)
    {
        if (tokens is null || tokens.Count == 0)
        {
            return template;
        }

        var result = template;
        foreach (var (key, value) in tokens)
        {
            // Five braces on each side yield {{key}}: four collapse to two literal braces and the
            // fifth interpolates. Keys are applied in dictionary order, so a value containing
            // another placeholder can be expanded by a later token. Placeholders without a token
            // remain in the output.
            result = result.Replace($"{{{{{key}}}}}", value, StringComparison.Ordinal);
        }

        return result;
    }
}
