/*
 * Takes in files for form fields and stores them until a submission claims them. AcceptAsync
 * checks the form, the field, the declared size, the extension, the field's accepted kinds and a
 * per-address flood limit. It then buffers and inspects the bytes, writes them to storage under a
 * generated name, and saves a FormUpload row whose Id the browser later submits back. A row with a
 * null ClaimedBySubmissionId counts as unclaimed, and three methods depend on that state:
 * IsFloodingAsync counts such rows, ResolveClaimableAsync accepts only such rows, and PurgeAsync
 * deletes such rows once they are older than UnclaimedLifetime. Claim only sets the submission id
 * on the entities ResolveClaimableAsync returned, and the caller must save those changes itself.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Storage;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Models;

namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// File intake for forms: inspected content, private storage, and a per-address ceiling on
/// unclaimed uploads.
/// </summary>
public sealed class FormUploadService
{
    /// <summary>Storage container the submission files live in.</summary>
    public const string Container = "form-uploads";

    /// <summary>Uploads that nobody ever submitted are dropped after this long.</summary>
    public static readonly TimeSpan UnclaimedLifetime = TimeSpan.FromHours(6);

    /// <summary>Anti-flooding: unclaimed uploads allowed per address per hour.</summary>
    private const int MaxUnclaimedPerAddressPerHour = 30;

    private readonly PlatformDbContext dbContext;
    /// <summary>
    /// Supplies the map from extension to content type, the platform-wide size cap, and the content
    /// inspection that AcceptAsync relies on.
    /// </summary>
    private readonly IUploadInspector inspector;
    private readonly IFileStorage storage;
    private readonly IClock clock;

    public FormUploadService(
        PlatformDbContext dbContext,
        IUploadInspector inspector,
        IFileStorage storage,
        IClock clock)
    {
        this.dbContext = dbContext;
        this.inspector = inspector;
        this.storage = storage;
        this.clock = clock;
    }

    /// <summary>
    /// Validates and stores one uploaded file, returning the temporary reference the visitor's
    /// browser submits back. Failures carry a Persian message for the field being filled in.
    /// </summary>
    public async Task<Result<FormUploadResult>> AcceptAsync(
        Guid formId,
        string fieldName,
        string uploadedFileName,
        long length,
        Stream content,
        string? ipAddress,
        CancellationToken cancellationToken = default)
    {
        // Rejects a null stream before any database work is done.
        ArgumentNullException.ThrowIfNull(content);

        // Only an enabled form qualifies, and only its id and field JSON are loaded.
        var definition = await dbContext.Set<FormDefinition>()
            .AsNoTracking()
            .Where(item => item.Id == formId && item.IsEnabled)
            .Select(item => new { item.Id, item.FieldsJson })
            .FirstOrDefaultAsync(cancellationToken)
            .ConfigureAwait(false);
        if (definition is null)
        {
            return Result.Failure<FormUploadResult>(new Error("form.missing", "این فرم در دسترس نیست."));
        }

        // The field must match by exact name and must have the type "file", so a text field of the
        // same name is refused.
        var field = FormSchemaValidator
            .Deserialize(definition.FieldsJson)
            .FirstOrDefault(item => item.Name == fieldName && item.Type == "file");
        if (field is null)
        {
            return Result.Failure<FormUploadResult>(new Error("form.upload_field", "این فیلد فایلی نمی‌پذیرد."));
        }

        var limit = ResolveSizeLimit(field);
        // An empty upload is rejected as well. The message shows the limit in megabytes, for
        // example 5242880 bytes shows as "5".
        if (length <= 0 || length > limit)
        {
            return Result.Failure<FormUploadResult>(new Error(
                "form.upload_size",
                $"حجم فایل باید کمتر از {Megabytes(limit)} مگابایت باشد."));
        }

        // A null name gives an empty extension. Lower-casing lets ".PDF" match a ".pdf" key in the
        // inspector's map.
        var extension = Path.GetExtension(uploadedFileName ?? string.Empty).ToLowerInvariant();
        if (!inspector.AllowedTypes.TryGetValue(extension, out var contentType))
        {
            return Result.Failure<FormUploadResult>(new Error("form.upload_extension", "این نوع فایل پذیرفته نمی‌شود."));
        }
        // A field with no Accept entries takes every type the inspector allows. Otherwise the
        // content type's kind must appear in Accept, compared ordinally.
        if (field.Accept.Count > 0 && !field.Accept.Contains(UploadKinds.Of(contentType), StringComparer.Ordinal))
        {
            return Result.Failure<FormUploadResult>(new Error("form.upload_kind", "این فیلد چنین نوع فایلی نمی‌پذیرد."));
        }

        // A blank address yields a null hash, which skips the flood check, and the row is stored
        // without an IpHash.
        var addressHash = HashIp(ipAddress);
        if (addressHash is not null && await IsFloodingAsync(addressHash, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure<FormUploadResult>(new Error(
                "form.upload_throttled",
                "تعداد فایل‌های ارسالی بیش از حد مجاز است؛ کمی بعد دوباره تلاش کنید."));
        }

        // Because length has already passed the limit check, the capacity here is the declared
        // length.
        using var buffered = new MemoryStream((int) Math.Min(length, limit));
        // At most one byte past the declared length is read, which is enough to tell that the
        // stream is longer than promised.
        var chunk = new byte[81920];
        int read;
        // Each read asks for no more than length + 1 minus the bytes already buffered. With a
        // declared length of 100, a 150-byte stream stops at 101 buffered bytes and fails the
        // check below. An 80-byte stream ends at 80 and fails too.
        while (buffered.Length <= length
            && (read = await content
                .ReadAsync(chunk.AsMemory(0, (int) Math.Min(chunk.Length, length + 1 - buffered.Length)), cancellationToken)
                .ConfigureAwait(false)) > 0)
        {
            buffered.Write(chunk, 0, read);
        }
        if (buffered.Length != length)
        {
            return Result.Failure<FormUploadResult>(new Error(
                "form.upload_size",
                "حجم اعلام‌شدهٔ فایل با محتوای آن هم‌خوانی ندارد."));
        }
        // Rewinds so the inspector reads from the first byte.
        buffered.Position = 0;

        // The stored content type and length come from this inspection, not from the extension
        // map.
        var inspected = await inspector
            .InspectAsync(uploadedFileName, length, buffered, cancellationToken)
            .ConfigureAwait(false);
        if (inspected.IsFailure)
        {
            return Result.Failure<FormUploadResult>(inspected.Error);
        }

        // The storage name is a fresh version 7 GUID plus the checked extension, so the visitor's
        // file name never becomes part of the storage path. The visitor's name is kept only as a
        // cleaned display name.
        var upload = new FormUpload
        {
            FormDefinitionId = definition.Id,
            FieldName = field.Name,
            FileName = SafeDisplayName(uploadedFileName, extension),
            ContentType = inspected.Value.ContentType,
            Length = inspected.Value.Length,
            StorageName = $"{Guid.CreateVersion7():N}{extension}",
            CreatedOnUtc = clock.UtcNow,
            IpHash = addressHash,
        };

        // Rewinds again, since the inspection may have moved the stream position.
        buffered.Position = 0;
        // The bytes are written to storage first, and the row is added and saved afterwards.
        await storage.SaveAsync(Container, upload.StorageName, buffered, cancellationToken).ConfigureAwait(false);

        dbContext.Add(upload);

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return Result.Success(new FormUploadResult(upload.Id, upload.FileName, upload.Length, upload.ContentType));
    }

    /// <summary>
    /// The unclaimed uploads among <paramref name="ids"/> for one form field. Used at submission
    /// time: only what a visitor received from <see cref="AcceptAsync"/> counts, so a crafted
    /// reference naming a stranger's file is ignored.
    /// </summary>
    public async Task<IReadOnlyList<FormUpload>> ResolveClaimableAsync(
        Guid formId, string fieldName, IReadOnlyCollection<Guid> ids, CancellationToken cancellationToken = default)
    {
        // Returns early without a query when no ids are given.
        if (ids.Count == 0)
        {
            return Array.Empty<FormUpload>();
        }

        // The query is tracked, unlike the others, so the Claim changes on the returned entities
        // are persisted by the caller's SaveChanges. Ids that belong to another form or field, or
        // that are already claimed, are silently dropped.
        return await dbContext.Set<FormUpload>()
            .Where(upload => upload.FormDefinitionId == formId
                && upload.FieldName == fieldName
                && upload.ClaimedBySubmissionId == null
                && ids.Contains(upload.Id))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Marks the given uploads as belonging to <paramref name="submissionId"/>.</summary>
    public static void Claim(IEnumerable<FormUpload> uploads, Guid submissionId)
    {
        // Nothing is saved here; the change stays in the tracked entities.
        foreach (var upload in uploads)
        {
            upload.ClaimedBySubmissionId = submissionId;
        }
    }

    /// <summary>The uploads attached to the given submissions, for an admin's inbox.</summary>
    public async Task<IReadOnlyList<FormUpload>> ListForSubmissionsAsync(
        Guid formId, IReadOnlyCollection<Guid> submissionIds, CancellationToken cancellationToken = default)
    {
        if (submissionIds.Count == 0)
        {
            return Array.Empty<FormUpload>();
        }

        // The formId filter keeps an admin from seeing another form's files even if submission ids
        // from that form are passed in.
        return await dbContext.Set<FormUpload>()
            .AsNoTracking()
            .Where(upload => upload.FormDefinitionId == formId
                && upload.ClaimedBySubmissionId != null
                && submissionIds.Contains(upload.ClaimedBySubmissionId.Value))
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>Opens the stored bytes of an upload that belongs to <paramref name="formId"/>.</summary>
    public async Task<(FormUpload Upload, Stream Stream)?> OpenAsync(
        Guid formId, Guid uploadId, CancellationToken cancellationToken = default)
    {
        // The upload must belong to the given form, so an upload id from another form returns
        // null.
        var upload = await dbContext.Set<FormUpload>()
            .AsNoTracking()
            .FirstOrDefaultAsync(item => item.Id == uploadId && item.FormDefinitionId == formId, cancellationToken)
            .ConfigureAwait(false);
        if (upload is null)
        {
            return null;
        }

        var stream = await storage.OpenReadAsync(Container, upload.StorageName, cancellationToken).ConfigureAwait(false);
        // Also returns null when the row exists but storage has no file for it.
        return stream is null ? null : (upload, stream);
    }

    /// <summary>
    /// Deletes stored files that were never claimed and have aged past <see cref="UnclaimedLifetime"/>,
    /// plus their rows.
    /// </summary>
    public async Task<int> PurgeAsync(CancellationToken cancellationToken = default)
    {
        // For example, if it is now 12:00, rows created strictly before 06:00 that are still
        // unclaimed are purged.
        var cutoff = clock.UtcNow - UnclaimedLifetime;
        var expired = await dbContext.Set<FormUpload>()
            .Where(upload => upload.ClaimedBySubmissionId == null && upload.CreatedOnUtc < cutoff)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (expired.Count == 0)
        {
            return 0;
        }

        // Each stored file is deleted one by one, then all rows are removed in a single save.
        foreach (var upload in expired)
        {
            await storage.DeleteAsync(Container, upload.StorageName, cancellationToken).ConfigureAwait(false);
        }
        dbContext.RemoveRange(expired);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return expired.Count;
    }

    /// <summary>The effective size limit for a file field: the field's own cap, never more than the inspector's.</summary>
    public long ResolveSizeLimit(FormFieldSchema field)
    {
        ArgumentNullException.ThrowIfNull(field);

        var platformMax = inspector.MaxFileSizeBytes;
        // A field cap of 10 MB under a 5 MB platform cap yields 5 MB. A missing or non-positive
        // field cap falls back to the platform cap.
        return field.MaxFileSizeBytes is > 0 and var own ? Math.Min(own, platformMax) : platformMax;
    }

    /// <summary>The extensions (lower-case, dotted) a file field may carry.</summary>
    public IReadOnlyList<string> ResolveExtensions(FormFieldSchema field)
    {
        ArgumentNullException.ThrowIfNull(field);

        var extensions = new List<string>();
        // Uses the same Accept rule as AcceptAsync, so the listed extensions match what would pass
        // its kind check. They are sorted ordinally.
        extensions.AddRange(inspector.AllowedTypes
            .Where(entry => field.Accept.Count == 0 || field.Accept.Contains(UploadKinds.Of(entry.Value), StringComparer.Ordinal))
            .Select(entry => entry.Key)
            .Order(StringComparer.Ordinal));
        return extensions.AsReadOnly();
    }

    private async Task<bool> IsFloodingAsync(string addressHash, CancellationToken cancellationToken)
    {
        // Uses a sliding one-hour window. Claimed uploads drop out of the count, which frees quota
        // for the address.
        var since = clock.UtcNow.AddHours(-1);
        var count = await dbContext.Set<FormUpload>()
            .AsNoTracking()
            .CountAsync(
                upload => upload.IpHash == addressHash
                    && upload.ClaimedBySubmissionId == null
                    && upload.CreatedOnUtc >= since,
                cancellationToken)
            .ConfigureAwait(false);
        // Thirty unclaimed uploads within the hour are allowed; the thirty-first is refused.
        return count >= MaxUnclaimedPerAddressPerHour;
    }

    private static string SafeDisplayName(string original, string extension)
    {
        // GetFileName drops any directory part. Control characters, slashes, backslashes,
        // semicolons and double quotes are then removed.
        var name = new string((Path.GetFileName(original) ?? string.Empty)
            .Where(character => !char.IsControl(character) && character is not ('\\' or '/' or ';' or '"'))
            .ToArray());
        name = name.Trim();
        if (name.Length == 0)
        {
            // A name that is empty after cleaning becomes "file" plus the checked extension.
            name = "file" + extension;
        }
        // Keeps the last 200 characters so the extension survives truncation.
        return name.Length <= 200 ? name : name[^200..];
    }

    /// <summary>
    /// Shows at most one decimal place in invariant culture, for example 1572864 gives "1.5".
    /// </summary>
    private static string Megabytes(long bytes) => (bytes / 1024d / 1024d)
        .ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Hex SHA-256 of an address, or null when it is blank.</summary>
    private static string? HashIp(string? ipAddress) =>
        string.IsNullOrWhiteSpace(ipAddress)
            ? null
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ipAddress)));
}
