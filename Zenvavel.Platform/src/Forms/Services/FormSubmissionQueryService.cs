/*
 * Loads one form's submissions either as a 25-row page for display or as a full CSV export,
 * returning null when the form id matches no form. Both paths read the form's name and field
 * schema first, keep only value-bearing fields through ValueFields, and use that list to choose
 * which payload entries appear and in what order. Uploaded files are fetched from
 * FormUploadService in one batch for the loaded submissions and matched back by submission id and
 * field name. Payload JSON is parsed leniently by Deserialize, and every CSV cell passes through
 * Escape.
 */
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>Reads the submissions of a form and exports them as CSV.</summary>
public sealed class FormSubmissionQueryService
{
    private readonly PlatformDbContext db;
    private readonly FormUploadService uploads;
    /// <summary>
    /// Rows per page; also the divisor for TotalPages.
    /// </summary>
    private const int PageSize = 25;

    public FormSubmissionQueryService(
        PlatformDbContext dbContext,
        FormUploadService uploads)
    {
        this.db = dbContext;
        this.uploads = uploads;
    }

    /// <summary>
    /// Returns null for an unknown form; otherwise one page, newest submissions first, with uploads
    /// grouped per submission and then per field name.
    /// </summary>
    public async Task<FormSubmissionsViewModel?> GetSubmissionsAsync(
        Guid formId,
        int page,
        CancellationToken cancellationToken = default)
    {
        var form = await this.db.Set<FormDefinition>()
            .AsNoTracking()
            .Where(item => item.Id == formId)
            .Select(item => new { item.Name, item.FieldsJson })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (form is null)
        {
            return null;
        }

        var fields = ValueFields(form.FieldsJson);
        var query = this.db.Set<FormSubmission>()
            .AsNoTracking()
            .Where(item => item.FormDefinitionId == formId)
            .OrderByDescending(item => item.CreatedOnUtc);
        // Counts the full filtered set before paging so TotalCount and TotalPages cover every
        // submission, not just this page.
        var total = await query.CountAsync(cancellationToken).ConfigureAwait(false);
        // Clamps zero or negative pages to 1 so Skip never gets a negative offset; page 3 skips 50
        // rows. There is no upper clamp, so a page past the end yields an empty Rows array.
        page = Math.Max(1, page);
        var rows = await query
            .Skip((page - 1) * PageSize)
            .Take(PageSize)
            .Select(item => new
            {
                item.Id,
                item.CreatedOnUtc,
                item.PayloadJson,
                item.SourceUrl,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Batch: one query for all file fields on this page, not one per submission.
        var pageUploads = await this.uploads.ListForSubmissionsAsync(
                formId,
                rows.Select(r => r.Id).ToList(),
                cancellationToken)
            .ConfigureAwait(false);
        // Builds submission id → field name → attachments. Every upload returned here must carry a
        // claiming submission id, because the null-forgiving Value throws otherwise.
        var bySubmission = pageUploads
            .GroupBy(upload => upload.ClaimedBySubmissionId!.Value)
            .ToDictionary(
                group => group.Key,
                group => (IReadOnlyDictionary<string, IReadOnlyList<FormSubmissionAttachment>>)group
                    .GroupBy(upload => upload.FieldName, StringComparer.Ordinal)
                    .ToDictionary(
                        field => field.Key,
                        field => (IReadOnlyList<FormSubmissionAttachment>)field
                            .Select(upload => new FormSubmissionAttachment(upload.Id, upload.FileName, upload.Length))
                            .ToList(),
                        StringComparer.Ordinal));
        // Submissions without uploads get an empty ordinal dictionary instead of null, so views
        // can index Attachments directly.
        var submissions = rows
            .Select(row => new FormSubmissionRow(
                row.Id,
                row.CreatedOnUtc,
                Deserialize(row.PayloadJson),
                row.SourceUrl)
            {
                Attachments = bySubmission.GetValueOrDefault(row.Id)
                    ?? new Dictionary<string, IReadOnlyList<FormSubmissionAttachment>>(StringComparer.Ordinal),
            })
            .ToArray();
        // TotalPages is at least 1 even with no submissions; 51 submissions give ceil(51 / 25.0) =
        // 3 pages.
        return new FormSubmissionsViewModel
        {
            FormId = formId,
            FormName = form.Name,
            Fields = fields,
            Rows = submissions,
            Page = page,
            TotalPages = Math.Max(1, (int)Math.Ceiling(total / (double)PageSize)),
            TotalCount = total,
        };
    }

    /// <summary>
    /// Returns null for an unknown form; otherwise a UTF-8 CSV of every submission, newest first,
    /// named from the form id in 32-digit hex without hyphens.
    /// </summary>
    public async Task<(string FileName, byte[] Content)?> ExportCsvAsync(
        Guid formId,
        CancellationToken cancellationToken = default)
    {
        var form = await this.db.Set<FormDefinition>()
            .AsNoTracking()
            .Where(item => item.Id == formId)
            .Select(item => new { item.Name, item.FieldsJson })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (form is null)
        {
            return null;
        }

        var fields = ValueFields(form.FieldsJson);
        var rows = await this.db.Set<FormSubmission>()
            .AsNoTracking()
            .Where(item => item.FormDefinitionId == formId)
            .OrderByDescending(item => item.CreatedOnUtc)
            .Select(item => new
            {
                item.Id,
                item.CreatedOnUtc,
                item.PayloadJson,
            })
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        // Batch: one query for every file field in the whole export.
        var bySubmission = fields.Any(field => field.Type == "file")
            ? (await this.uploads.ListForSubmissionsAsync(
                    formId,
                    rows.Select(r => r.Id).ToList(),
                    cancellationToken).ConfigureAwait(false))
                .GroupBy(upload => (upload.ClaimedBySubmissionId!.Value, upload.FieldName))
                .ToDictionary(
                    group => group.Key,
                    group => string.Join("، ", group.Select(item => item.FileName)))
            : new Dictionary<(Guid, string), string>();

        var csv = new StringBuilder();
        // First column holds each submission's creation time formatted by PersianDate.Format; the
        // remaining headers are field labels in schema order, matching the value columns below.
        csv.Append(Escape("تاریخ"));
        foreach (var field in fields)
        {
            csv.Append(',').Append(Escape(field.Label));
        }

        csv.AppendLine();
        foreach (var row in rows)
        {
            var payload = Deserialize(row.PayloadJson);
            csv.Append(Escape(PersianDate.Format(row.CreatedOnUtc, true)));
            foreach (var field in fields)
            {
                if (field.Type == "file")
                {
                    // No upload for this submission and field leaves names null, which becomes an
                    // empty cell.
                    bySubmission.TryGetValue((row.Id, field.Name), out var names);
                    csv.Append(',').Append(Escape(names ?? string.Empty));
                    continue;
                }

                // A field missing from the payload leaves value null, and Display receives that
                // null.
                payload.TryGetValue(field.Name, out var value);
                // Human labels rather than stored keys — a CSV read by a person
                // should not need the form schema to make sense of it.
                csv.Append(',').Append(Escape(FormFieldValues.Display(field, value)));
            }

            csv.AppendLine();
        }

        // Prepends the UTF-8 byte-order mark so spreadsheet programs that look for it decode the
        // non-ASCII text correctly.
        var bytes = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
        return ($"form-{formId:N}.csv", bytes);
    }

    /// <summary>
    /// Drops display-only and secret field types, so neither the page view nor the CSV ever shows
    /// them.
    /// </summary>
    private static List<FormFieldSchema> ValueFields(string fieldsJson)
    {
        return FormSchemaValidator.Deserialize(fieldsJson)
            .Where(field =>
                !FormFieldTypes.IsDisplayOnly(field.Type)
                && !FormFieldTypes.IsSecret(field.Type))
            .ToList();
    }

    /// <summary>
    /// Null or malformed payload JSON yields an empty dictionary, so a single bad row renders as
    /// blank cells instead of failing the whole page or export.
    /// </summary>
    private static Dictionary<string, string> Deserialize(string payloadJson)
    {
        try
        {
            return JsonSerializer.Deserialize(
                payloadJson,
                FormsJsonContext.Default.DictionaryStringString) ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Quotes every cell and doubles embedded quotes per CSV rules. A leading =, +, - or @ gets an
    /// apostrophe prefix so spreadsheets show the text rather than evaluating it; "=1+1" is written
    /// as "'=1+1".
    /// </summary>
    private static string Escape(string value)
    {
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@')
        {
            value = "'" + value;
        }

        return '"' + value.Replace("\"", "\"\"", StringComparison.Ordinal) + '"';
    }
}
