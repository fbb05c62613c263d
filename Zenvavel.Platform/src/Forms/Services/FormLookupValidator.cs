using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>The outcome of the lookup-dependent checks over a bound submission: one message,
/// if any, per field that failed, and the uploaded files that <em>did</em> pass.</summary>
/// <remarks>
/// Both halves travel together because both are discovered in the same pass, so the caller can
/// judge the whole submission by the one <see cref="IsValid"/> flag and receive any number of
/// claimable uploads alongside it.
/// </remarks>
public sealed record FormLookupResult(
    IReadOnlyDictionary<string, string> Errors,
    IReadOnlyList<FormUpload> Uploads)
{
    /// <summary>True when no field failed its check.</summary>
    public bool IsValid => Errors.Count == 0;
}

/// <summary>
/// The checks that could not be made at bind time, because each needs the <em>live</em> state
/// beyond the snapshot: whether a province or city row is still there, and whether every
/// uploaded file is still genuinely one of this form's files, unclaimed — with the city
/// additionally only for the province the same submission named.
/// <para>
/// <b>Nothing here asks whether a field is required.</b> A field the bind marked hidden, and a
/// field the bind produced no value for, is skipped.
/// </para>
/// </summary>
public sealed class FormLookupValidator
{
    private readonly FormRegionService regions;
    private readonly FormUploadService uploads;

    public FormLookupValidator(FormRegionService regions, FormUploadService uploads)
    {
        this.regions = regions;
        this.uploads = uploads;
    }

    /// <summary>
    /// Reads <paramref name="bound"/> back against the live definition. A city field is checked
    /// against the province value bound for its <see cref="FormFieldSchema.ParentField"/>.
    /// </summary>
    public async Task<FormLookupResult> CheckAsync(
        Guid formId,
        IReadOnlyList<FormFieldSchema> fields,
        FormBindResult bound,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(bound);

        // Field names are compared ordinally, so two names differing only in case get separate
        // error entries.
        var errors = new Dictionary<string, string>(StringComparer.Ordinal);
        var claimable = new List<FormUpload>();

        foreach (var field in fields)
        {
            // A hidden field is skipped before its value is read, so a stale value left behind by
            // the bind never fails the submission.
            if (bound.Hidden.Contains(field.Name))
            {
                continue;
            }
            if (!bound.Values.TryGetValue(field.Name, out var value))
            {
                continue;
            }

            switch (field.Type)
            {
                case "province":
                {
                    // An empty province is left alone here because the lookup only judges values
                    // that are present.
                    if (value.Length == 0)
                    {
                        continue; // an empty value is required's business, already raised.
                    }

                    if (!await regions.IsProvinceAsync(value, cancellationToken).ConfigureAwait(false))
                    {
                        errors[field.Name] = $"مقدار «{field.Label}» یک استان معتبر نیست.";
                    }

                    continue;
                }

                case "city":
                {
                    if (value.Length == 0)
                    {
                        continue;
                    }

                    // The city is checked against the province bound for its parent field; a
                    // missing parent passes no province code along.
                    bound.Values.TryGetValue(field.ParentField ?? "", out var provinceCode);

                    // A city that exists under a different province fails too, because the check
                    // pairs it with the province this same submission named.
                    if (!await regions.IsCityOfAsync(provinceCode, value, cancellationToken).ConfigureAwait(false))
                    {
                        errors[field.Name] = $"«{field.Label}» با استان انتخاب\u200Cشده هم\u200Cخوانی ندارد.";
                    }

                    continue;
                }

                case "file":
                {
                    // Ids that do not parse are dropped rather than reported, so "abc" alongside
                    // one valid id is checked as a single file.
                    var ids = FormFieldValues.Split(value)
                        .Select(id => Guid.TryParse(id, out var parsed) ? parsed : Guid.Empty)
                        .Where(id => id != Guid.Empty)
                        .ToList();

                    // A value with no parseable id asks nothing of the upload store and adds no
                    // error.
                    if (ids.Count == 0)
                    {
                        continue;
                    }

                    // Resolution is scoped to this form and this field, so a file uploaded for
                    // another field or form does not count as resolved.
                    var resolved = await uploads.ResolveClaimableAsync(
                        formId, field.Name, ids, cancellationToken).ConfigureAwait(false);

                    // An id that does not resolve fails the field with one message; when all
                    // resolve, the files are handed back to be claimed.
                    if (resolved.Count != ids.Count)
                    {
                        errors[field.Name] = $"فایل\u200Cهای «{field.Label}» دیگر در دسترس نیستند؛ دوباره بارگذاری کنید.";
                    }
                    else
                    {
                        // Files are added only from fields that passed, but other fields may still
                        // have failed, so callers should check IsValid before claiming.
                        claimable.AddRange(resolved);
                    }

                    continue;
                }

                // Every other field type has no live dependency and needs no check here.
                default:
                    continue;
            }
        }

        return new FormLookupResult(errors, claimable);
    }
}
