/*
 * Handles a post to a stored form: it loads the enabled form, answers a filled honeypot field with
 * success without storing anything, binds the posted values against the form's JSON field schema,
 * then runs the lookup check. A valid post is saved as a submission with secret fields removed,
 * the IP address hashed and the user agent and source URL trimmed and capped. The form's notify
 * address, if set, is then emailed. Validation problems come back as results carrying a message
 * and field errors rather than as exceptions, and PurgeExpiredAsync separately deletes submissions
 * older than each form's retention period.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// Errors is set only when binding or the lookup check fails; on success Message and RedirectUrl
/// depend on the form's success action.
/// </summary>
public sealed record FormSubmitResult(
    bool Success,
    string? Message,
    string? RedirectUrl,
    IReadOnlyDictionary<string, string>? Errors);

public sealed class FormSubmissionService
{
    public const string HoneypotField = "zenvavel_hp";
    public const string NotificationTemplateKey = "form.submission";

    private PlatformDbContext _dbContext;
    private FormValueBinder _binder;
    private FormLookupValidator _lookups;
    private INotificationService _notifications;
    private IClock _clock;

    public FormSubmissionService(
        PlatformDbContext dbContext,
        FormValueBinder binder,
        FormLookupValidator lookups,
        INotificationService notifications,
        IClock clock)
    {
        _dbContext = dbContext;
        _binder = binder;
        _lookups = lookups;
        _notifications = notifications;
        _clock = clock;
    }

    /// <summary>
    /// Converts the plain dictionary with FormPostedValues.From and hands it to the main overload.
    /// </summary>
    public Task<FormSubmitResult> SubmitAsync(
        Guid formId,
        IReadOnlyDictionary<string, string> posted,
        string? ipAddress,
        string? userAgent,
        string? sourceUrl,
        CancellationToken cancellationToken = default) =>
        SubmitAsync(
            formId,
            FormPostedValues.From(posted),
            ipAddress,
            userAgent,
            sourceUrl,
            cancellationToken);

    public async Task<FormSubmitResult> SubmitAsync(
        Guid formId,
        FormPostedValues posted,
        string? ipAddress,
        string? userAgent,
        string? sourceUrl,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(posted);

        // Only enabled forms match, so an unknown id and a disabled form get the same failure
        // result.
        FormDefinition? form = await _dbContext.Set<FormDefinition>()
            .FirstOrDefaultAsync(item => item.Id == formId && item.IsEnabled, cancellationToken)
            .ConfigureAwait(false);
        if (form is null)
        {
            return new FormSubmitResult(false, "این فرم در دسترس نیست.", null, null);
        }

        // A non-blank honeypot value returns the form's success message, but nothing is validated,
        // stored or emailed.
        if (!string.IsNullOrWhiteSpace(posted.First(HoneypotField)))
        {
            return new FormSubmitResult(true, form.SuccessMessage, null, null);
        }

        // The field schema is read from the form's stored JSON on every submit; binding and the
        // lookup check both use this same list.
        List<FormFieldSchema> fields = FormSchemaValidator.Deserialize(form.FieldsJson);
        FormBindResult bound = _binder.Bind(fields, posted);
        if (!bound.IsValid)
        {
            return new FormSubmitResult(false, "لطفاً خطاهای فرم را برطرف کنید.", null, bound.Errors);
        }

        // The lookup check runs only after binding succeeds, and its Uploads are claimed for the
        // new submission below.
        FormLookupResult lookup = await _lookups.CheckAsync(form.Id, fields, bound, cancellationToken).ConfigureAwait(false);
        if (!lookup.IsValid)
        {
            return new FormSubmitResult(false, "لطفاً خطاهای فرم را برطرف کنید.", null, lookup.Errors);
        }

        // Secret-typed fields are dropped before the payload is serialized, and the notification
        // tokens are built from these stripped values.
        IReadOnlyDictionary<string, string> values = StripSecrets(fields, bound.Values);
        var submission = new FormSubmission
        {
            FormDefinitionId = form.Id,
            PayloadJson = JsonSerializer.Serialize(values, FormsJsonContext.Default.DictionaryStringString),
            CreatedOnUtc = _clock.UtcNow,
            IpHash = HashIp(ipAddress),
            UserAgent = Truncate(userAgent, 512),
            SourceUrl = Truncate(sourceUrl, 2048)
        };
        _dbContext.Add(submission);

        FormUploadService.Claim(lookup.Uploads, submission.Id);
        // The submission is saved before the email is sent, so if the email call throws, the
        // submission is still stored.
        await _dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        if (!string.IsNullOrWhiteSpace(form.NotifyEmail))
        {
            await _notifications.SendEmailAsync(
                    NotificationTemplateKey,
                    form.NotifyEmail,
                    BuildTokens(form, fields, values),
                    null,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Only one of redirect and message is set; any other success action returns success with
        // both null.
        string? redirect = form.SuccessAction == FormSuccessAction.Redirect ? form.SuccessRedirectUrl : null;
        string? message = form.SuccessAction == FormSuccessAction.Message ? form.SuccessMessage : null;
        return new FormSubmitResult(true, message, redirect, null);
    }

    /// <summary>
    /// Removes submissions older than each form's RetentionDays.
    /// </summary>
    public async Task<int> PurgeExpiredAsync(CancellationToken cancellationToken = default)
    {
        // Forms with no retention value or a value of zero or less are left out, so their
        // submissions are never purged here.
        var forms = await _dbContext.Set<FormDefinition>()
            .AsNoTracking()
            .Where(form => form.RetentionDays > 0)
            .Select(form => new { form.Id, form.RetentionDays })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        var removed = 0;
        foreach (var form in forms)
        {
            // For example, RetentionDays 30 sets the cutoff 30 days before now, and only
            // submissions created strictly before it are deleted.
            DateTimeOffset cutoff = _clock.UtcNow.AddDays(-form.RetentionDays!.Value);
            // ExecuteDeleteAsync runs one bulk delete per form in the database, and the returned
            // row counts add up to the total.
            removed += await _dbContext.Set<FormSubmission>()
                .Where(item => item.FormDefinitionId == form.Id && item.CreatedOnUtc < cutoff)
                .ExecuteDeleteAsync(cancellationToken)
                .ConfigureAwait(false);
        }

        return removed;
    }

    private static IReadOnlyDictionary<string, string> StripSecrets(
        List<FormFieldSchema> fields,
        IReadOnlyDictionary<string, string> values)
    {
        string[] secretNames = fields
            .Where(field => FormFieldTypes.IsSecret(field.Type))
            .Select(field => field.Name)
            .ToArray();
        // With no secret fields, the caller's dictionary is returned as is and not copied.
        if (secretNames.Length == 0)
        {
            return values;
        }

        // Names are removed by exact, case-sensitive match against the schema field names.
        var copy = new Dictionary<string, string>(values, StringComparer.Ordinal);
        foreach (string name in secretNames)
        {
            copy.Remove(name);
        }

        return copy;
    }

    private static Dictionary<string, string> BuildTokens(
        FormDefinition form,
        List<FormFieldSchema> fields,
        IReadOnlyDictionary<string, string> values)
    {
        var builder = new StringBuilder();
        var tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (FormFieldSchema field in fields)
        {
            // Display-only and secret fields appear neither in the summary nor as field tokens.
            if (FormFieldTypes.IsDisplayOnly(field.Type) || FormFieldTypes.IsSecret(field.Type))
            {
                continue;
            }

            // A field with no posted value passes null to Display.
            values.TryGetValue(field.Name, out string? raw);
            string display = FormFieldValues.Display(field, raw);
            builder.Append(field.Label).Append(": ").AppendLine(display);
            // Token keys take the form field.Name and are matched case-insensitively, so two field
            // names differing only in case share one token.
            tokens["field." + field.Name] = display;
        }

        tokens["formName"] = form.Name;
        // The summary holds one "Label: value" line per included field, in schema order.
        tokens["summary"] = builder.ToString();
        return tokens;
    }

    private static string? HashIp(string? ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            return null;
        }

        // A non-blank address becomes the SHA-256 of its UTF-8 bytes, written as 64 uppercase hex
        // characters.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(ipAddress));
        return Convert.ToHexString(bytes);
    }

    private static string? Truncate(string? value, int max)
    {
        string? trimmed = value?.Trim();
        // The value is trimmed first and blank input gives null; for example, "  abcdef " with max
        // 3 gives "abc".
        return string.IsNullOrEmpty(trimmed) ? null : trimmed[..Math.Min(trimmed.Length, max)];
    }
}
