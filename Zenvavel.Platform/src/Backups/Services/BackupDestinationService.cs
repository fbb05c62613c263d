using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Infrastructure.Backups;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Backups.Domain;

namespace Zenvavel.Platform.Features.Backups.Services;

/// <summary>
/// Manages where snapshots are kept: which providers exist on this site, the destinations the admin has registered, and
/// the operations that use them: testing a connection, uploading, browsing and importing a snapshot.
/// </summary>
public sealed class BackupDestinationService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
    };

    private readonly PlatformDbContext dbContext;
    private readonly IBackupStorageRegistry registry;
    private readonly ISettingsSecretProtector secretProtector;
    private readonly LocalBackupStore store;
    private readonly BackupEngine engine;
    private readonly ILogger<BackupDestinationService> logger;

    public BackupDestinationService(
        PlatformDbContext dbContext,
        IBackupStorageRegistry registry,
        ISettingsSecretProtector secretProtector,
        LocalBackupStore store,
        BackupEngine engine,
        ILogger<BackupDestinationService> logger)
    {
        this.dbContext = dbContext;
        this.registry = registry;
        this.secretProtector = secretProtector;
        this.store = store;
        this.engine = engine;
        this.logger = logger;
    }

    public async Task<IReadOnlyList<BackupDestination>> ListAsync(CancellationToken cancellationToken) =>
        await dbContext.Set<BackupDestination>().AsNoTracking()
            .OrderByDescending(destination => destination.IsEnabled)
            .ThenBy(destination => destination.Name)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Every <strong>enabled</strong> destination, alphabetically.
    /// </summary>
    public async Task<IReadOnlyList<BackupDestination>> ListEnabledAsync(CancellationToken cancellationToken) =>
        await dbContext.Set<BackupDestination>().AsNoTracking()
            .Where(destination => destination.IsEnabled)
            .OrderBy(destination => destination.Name)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

    public async Task<BackupDestination?> FindAsync(Guid id, CancellationToken cancellationToken) =>
        await dbContext.Set<BackupDestination>()
            .FirstOrDefaultAsync(destination => destination.Id == id, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>Looks a provider up by its id.</summary>
    public IBackupStorageProvider? FindProvider(string providerId) => registry.Find(providerId);

    /// <summary>
    /// Creates or edits a destination. <paramref name="values"/> carries what the admin typed; a secret field left
    /// blank keeps what was saved before.
    /// </summary>
    public async Task<Result<Guid>> SaveAsync(
        Guid? id,
        string name,
        string providerId,
        bool isEnabled,
        bool deleteLocalAfterUpload,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(values);

        var provider = registry.Find(providerId);

        if (provider is null)
        {
            return Result.Failure<Guid>(
                new Error("backup.unknown_destination", "این نوع مقصد روی سایت نصب نیست."));
        }

        var destination = id is null
            ? null
            : await FindAsync(id.Value, cancellationToken).ConfigureAwait(false);

        if (id is not null && destination is null)
        {
            return Result.Failure<Guid>(new Error("backup.destination_missing", "مقصد پیدا نشد."));
        }

        if (destination is not null
            && !string.Equals(destination.ProviderId, provider.Descriptor.Id, StringComparison.OrdinalIgnoreCase))
        {
            return Result.Failure<Guid>(
                new Error("backup.destination_provider_mismatch", "نوع مقصد قابل تغییر نیست."));
        }

        // Raw stored values, still encrypted, are the fallback for secret fields the admin left
        // blank; a new destination starts from an empty map.
        var existing = destination is null ? new Dictionary<string, string?>() : ReadRaw(destination.SettingsJson);
        var merged = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Only keys the provider declares are kept, so extra entries in values and stale keys from
        // an older descriptor are dropped.
        foreach (var field in provider.Descriptor.Fields)
        {
            values.TryGetValue(field.Key, out var value);

            if (field.Secret)
            {
                // A blank secret keeps the stored ciphertext unchanged. A typed secret is
                // encrypted before it is stored, so SettingsJson never holds a secret in plain
                // text.
                merged[field.Key] = string.IsNullOrWhiteSpace(value)
                    ? existing.GetValueOrDefault(field.Key)
                    : secretProtector.Protect(value!);
            }
            else
            {
                // Blank plain fields fall back to the descriptor default; typed values are
                // trimmed.
                merged[field.Key] = string.IsNullOrWhiteSpace(value) ? field.DefaultValue : value.Trim();
            }
        }

        // The required check runs after merging, so a kept secret or a default value counts as
        // present. For a secret it checks the ciphertext, not the decrypted value.
        var missing = provider.Descriptor.Fields
            .Where(field => field.Required && string.IsNullOrWhiteSpace(merged.GetValueOrDefault(field.Key)))
            .Select(field => field.Label)
            .ToList();

        if (missing.Count > 0)
        {
            return Result.Failure<Guid>(
                new Error("backup.destination_incomplete", $"این فیلدها لازم\u200Cاند: {string.Join("، ", missing)}"));
        }

        if (destination is null)
        {
            // ProviderId is set only on creation. An edit never changes the provider of an
            // existing row, even when providerId differs.
            destination = new BackupDestination { Name = name, ProviderId = provider.Descriptor.Id };
            dbContext.Set<BackupDestination>().Add(destination);
        }

        // The name is trimmed here, which also overwrites the untrimmed name set on creation.
        destination.Name = name.Trim();
        destination.IsEnabled = isEnabled;
        destination.DeleteLocalAfterUpload = deleteLocalAfterUpload;
        destination.SettingsJson = JsonSerializer.Serialize(merged, Json);

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success(destination.Id);
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken cancellationToken)
    {
        var destination = await FindAsync(id, cancellationToken).ConfigureAwait(false);

        if (destination is null)
        {
            return Result.Failure(new Error("backup.destination_missing", "مقصد پیدا نشد."));
        }

        dbContext.Set<BackupDestination>().Remove(destination);
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return Result.Success();
    }

    /// <summary>Runs the provider's connectivity check and records the outcome on the row.</summary>
    public async Task<Result> TestAsync(Guid id, CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(id, cancellationToken).ConfigureAwait(false);

        if (resolved.IsFailure)
        {
            return Result.Failure(resolved.Error);
        }

        var (destination, provider, settings) = resolved.Value;
        var tested = await provider.TestAsync(settings, cancellationToken).ConfigureAwait(false);

        // The outcome is saved whether the test passed or failed, and the provider's own result is
        // returned unchanged.
        destination.LastTestUtc = DateTimeOffset.UtcNow;
        destination.LastTestSucceeded = tested.IsSuccess;
        // The error is cut to 1000 characters before it is stored on the row.
        destination.LastTestError = tested.IsSuccess ? null : Truncate(tested.Error.Message);

        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        return tested;
    }

    /// <summary>Uploads an already-written archive to the destination.</summary>
    public async Task<Result<string>> UploadAsync(
        Guid id,
        string fileName,
        IBackupProgress progress,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(id, cancellationToken).ConfigureAwait(false);

        if (resolved.IsFailure)
        {
            return Result.Failure<string>(resolved.Error);
        }

        var (destination, provider, settings) = resolved.Value;

        // The file name is resolved through the local store, which can refuse it, before any file
        // is opened.
        var path = store.ResolvePath(fileName);

        if (path.IsFailure)
        {
            return Result.Failure<string>(path.Error);
        }

        var size = new FileInfo(path.Value).Length;

        await using var content = new FileStream(
            path.Value,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            useAsync: true);

        // The upload stage starts progress at 96.
        progress.Report(BackupStage.Uploading, 96, $"در حال ارسال به «{destination.Name}»…");

        var uploaded = await provider
            .UploadAsync(settings, fileName, content, size, progress, cancellationToken)
            .ConfigureAwait(false);

        if (uploaded.IsFailure)
        {
            logger.LogError(
                "Uploading {FileName} to destination '{Destination}' failed: {Error}",
                fileName,
                destination.Name,
                uploaded.Error.Message);
        }

        return uploaded;
    }

    /// <summary>
    /// Lists what is at a destination. Read-only, so unlike <see cref="TestAsync"/> this records nothing on the row.
    /// </summary>
    public async Task<Result<IReadOnlyList<StoredBackupFile>>> BrowseAsync(
        Guid id,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(id, cancellationToken).ConfigureAwait(false);

        if (resolved.IsFailure)
        {
            return Result.Failure<IReadOnlyList<StoredBackupFile>>(resolved.Error);
        }

        var (_, provider, settings) = resolved.Value;
        return await provider.ListAsync(settings, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Downloads a file from a destination into this site's backup folder and records it as a snapshot whose manifest was
    /// read from the archive that came back. Nothing is restored here.
    /// </summary>
    public async Task<Result<Guid>> ImportAsync(
        Guid id,
        string reference,
        string? importedBy,
        CancellationToken cancellationToken)
    {
        var resolved = await ResolveAsync(id, cancellationToken).ConfigureAwait(false);

        if (resolved.IsFailure)
        {
            return Result.Failure<Guid>(resolved.Error);
        }

        var (destination, provider, settings) = resolved.Value;

        var opened = await provider.OpenReadAsync(settings, reference, cancellationToken).ConfigureAwait(false);

        if (opened.IsFailure)
        {
            return Result.Failure<Guid>(opened.Error);
        }

        // The name combines the UTC time with 8 hex characters of a new GUID, for example
        // remote-20240101-120000-0190a1b2.pbz. This keeps names unique, and CreateNew would throw
        // if one already existed.
        var fileName =
            $"remote-{DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)}-{Guid.CreateVersion7().ToString("N", CultureInfo.InvariantCulture)[..8]}.pbz";
        var path = store.ResolvePath(fileName);

        if (path.IsFailure)
        {
            // The remote stream is not yet inside a using block, so it must be disposed by hand on
            // this early return.
            await opened.Value.DisposeAsync().ConfigureAwait(false);
            return Result.Failure<Guid>(path.Error);
        }

        // The backup folder is created before the FileStream opens a file inside it.
        store.EnsureRoot();

        // Both streams are closed when this block ends, so the copy is fully flushed before the
        // archive reader opens the same path.
        await using (var remote = opened.Value)
        {
            await using var local = new FileStream(
                path.Value,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                useAsync: true);

            await remote.CopyToAsync(local, cancellationToken).ConfigureAwait(false);
        }

        // The manifest is read from the file that actually arrived. A file that does not read back as an archive is
        // deleted rather than left in the list.
        var opened2 = BackupArchiveReader.Open(path.Value);

        if (opened2.IsFailure)
        {
            // The store deletes the file by name, so a file that is not a valid archive is not
            // left behind.
            store.Delete(fileName);
            return Result.Failure<Guid>(opened2.Error);
        }

        BackupManifest manifest;

        // The reader is disposed once the manifest is copied out, which releases the file before
        // the size is read and the record is created.
        using (opened2.Value)
        {
            manifest = opened2.Value.Manifest;
        }

        var @record = await engine
            .ImportAsync(fileName, manifest, new FileInfo(path.Value).Length, importedBy, cancellationToken)
            .ConfigureAwait(false);

        // The record remembers the destination and the reference it was imported from.
        record.RemoteTargetId = destination.Id;
        record.RemoteReference = reference;
        await dbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

        return Result.Success(record.Id);
    }

    /// <summary>
    /// Builds a destination's storage settings out of its row, decrypting secrets and refusing to proceed when the
    /// destination is gone or its provider is not installed.
    /// </summary>
    private async Task<Result<(BackupDestination Destination, IBackupStorageProvider Provider, BackupStorageSettings Settings)>>
        ResolveAsync(Guid id, CancellationToken cancellationToken)
    {
        var destination = await FindAsync(id, cancellationToken).ConfigureAwait(false);

        if (destination is null)
        {
            return Result.Failure<(BackupDestination, IBackupStorageProvider, BackupStorageSettings)>(
                new Error("backup.destination_missing", "مقصد پیدا نشد."));
        }

        var provider = registry.Find(destination.ProviderId);

        if (provider is null)
        {
            return Result.Failure<(BackupDestination, IBackupStorageProvider, BackupStorageSettings)>(
                new Error(
                    "backup.unknown_destination",
                    $"نوع مقصد «{destination.ProviderId}» روی این سایت نصب نیست."));
        }

        var settings = ToSettings(destination, provider);
        return Result.Success((destination, provider, settings));
    }

    private BackupStorageSettings ToSettings(BackupDestination destination, IBackupStorageProvider provider)
    {
        var raw = ReadRaw(destination.SettingsJson);
        // Only fields in the current descriptor are passed on, and any that are missing are null.
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        foreach (var field in provider.Descriptor.Fields)
        {
            var stored = raw.GetValueOrDefault(field.Key);
            // Secrets are decrypted only here, just before they are passed to the provider.
            values[field.Key] = field.Secret ? secretProtector.Unprotect(stored) : stored;
        }

        return new BackupStorageSettings(values);
    }

    /// <summary>
    /// Reads a settings blob into raw strings. Values are not decrypted here — that happens in
    /// <see cref="ToSettings"/> — so this stays usable for showing an edit form and for merging without producing a
    /// half-decrypted dictionary anywhere else.
    /// </summary>
    public static Dictionary<string, string?> ReadRaw(string? json)
    {
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(json))
        {
            return values;
        }

        try
        {
            // JSON that is not an object, such as an array or a plain value, yields an empty map
            // instead of an error.
            if (JsonNode.Parse(json) is not JsonObject node)
            {
                return values;
            }

            foreach (var (key, child) in node)
            {
                // A value that is not a string makes GetValue throw. The catch below then returns
                // the keys read up to that point.
                values[key] = child?.GetValue<string?>();
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
        }

        return values;
    }

    /// <summary>
    /// What the edit form should show: a plain value for a plain field, and <c>null</c> for a secret — a stored secret is
    /// never echoed back, so its input is rendered blank (and <see cref="SaveAsync"/> treats a blank secret as "keep").
    /// </summary>
    public IReadOnlyDictionary<string, string?> ReadEditableValues(BackupDestination destination)
    {
        ArgumentNullException.ThrowIfNull(destination);

        var provider = registry.Find(destination.ProviderId);
        var raw = ReadRaw(destination.SettingsJson);
        var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // When the provider is no longer installed, the form gets no fields at all.
        if (provider is null)
        {
            return values;
        }

        foreach (var field in provider.Descriptor.Fields)
        {
            values[field.Key] = field.Secret ? null : raw.GetValueOrDefault(field.Key);
        }

        return values;
    }

    /// <summary>Whether a secret field already holds a value, so the form can say "leave blank to keep the saved one".</summary>
    public bool HasSecret(BackupDestination destination, string fieldKey)
    {
        ArgumentNullException.ThrowIfNull(destination);

        // This checks the stored ciphertext only, so it does not decrypt anything and does not ask
        // the registry for the descriptor.
        return !string.IsNullOrWhiteSpace(ReadRaw(destination.SettingsJson).GetValueOrDefault(fieldKey));
    }

    /// <summary>
    /// This caps stored test errors at 1000 characters; shorter messages are returned unchanged.
    /// </summary>
    private static string Truncate(string value) => value.Length <= 1000 ? value : value[..1000];
}
