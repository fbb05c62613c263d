/*
 * Keeps one JSON snapshot per extension operation in
 * App_Data/extension-operations/<id>/operation.json and lets the host start, identify, advance or
 * fail it. SetIdentity, Report and Fail all go through Mutate, which reads, transforms and
 * rewrites under one lock, so they do nothing for an operation that Start never wrote. Get reads
 * the snapshot without taking the lock. It then overlays the outcome from a result.json receipt in
 * the same folder, but only when that receipt names the same operation.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Web.Extensions;

/// <summary>
/// Writes operation progress to App_Data. The host validates the
/// operation-specific updater receipt before reporting its outcome.
/// </summary>
public sealed class ExtensionOperationJournal(
    IHostEnvironment environment,
    ILogger<ExtensionOperationJournal> logger)
{
    /// <summary>
    /// Web defaults write camelCase names, and case-insensitive reading lets a receipt with
    /// differently cased property names still bind.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
    };

    private readonly string _root = Path.Combine(environment.ContentRootPath, "App_Data", "extension-operations");
    private readonly Lock _gate = new();

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, the same form Get compares against the
    /// receipt's OperationId.
    /// </summary>
    public string OperationRoot(Guid operationId)
        => Path.Combine(_root, operationId.ToString("N"));

    public string ResultPath(Guid operationId)
        => Path.Combine(OperationRoot(operationId), "result.json");

    private string SnapshotPath(Guid operationId)
        => Path.Combine(OperationRoot(operationId), "operation.json");

    public void Start(ExtensionOperationSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Start overwrites any snapshot already stored for that operation id.
        lock (_gate) Write(snapshot);
    }

    public void SetIdentity(Guid operationId, string packageId, string version)
        => Mutate(operationId, snapshot => snapshot with
        {
            PackageId = packageId,
            Version = version,
            UpdatedAtUtc = DateTime.UtcNow,
        });

    /// <summary>
    /// A stage ordered before the stored one returns null, so the file is left unchanged and
    /// progress never moves backwards by enum order. Percent is clamped, so 150 is stored as 100
    /// and -5 as 0, and any earlier Error is cleared.
    /// </summary>
    public void Report(
        Guid operationId,
        ExtensionOperationStage stage,
        int percent,
        string message)
        => Mutate(operationId, snapshot => snapshot.Stage > stage
            ? null
            : snapshot with
            {
                Stage = stage,
                Percent = Math.Clamp(percent, 0, 100),
                Message = message,
                Error = null,
                UpdatedAtUtc = DateTime.UtcNow,
            });

    public void Fail(Guid operationId, string error)
        => Mutate(operationId, snapshot => snapshot with
        {
            Stage = ExtensionOperationStage.Failed,
            Percent = 100,
            Message = error,
            Error = error,
            UpdatedAtUtc = DateTime.UtcNow,
        });

    /// <summary>
    /// Returns current progress. The journal is replaced by the updater's
    /// outcome only after validating the operation-specific receipt.
    /// </summary>
    public ExtensionOperationSnapshot? Get(Guid operationId)
    {
        // Null here covers both an operation that was never started and a snapshot that could not
        // be read or parsed.
        var snapshot = Read(operationId);
        if (snapshot is null) return null;

        try
        {
            var path = ResultPath(operationId);
            if (!File.Exists(path)) return snapshot;

            var receipt = JsonSerializer.Deserialize<UpdaterReceipt>(
                File.ReadAllText(path), Json);
            // A receipt naming another operation is ignored, and the journal snapshot is returned
            // as is.
            if (receipt is null ||
                !string.Equals(receipt.OperationId, operationId.ToString("N"), StringComparison.Ordinal))
            {
                return snapshot;
            }

            if (string.Equals(receipt.Status, "completed", StringComparison.OrdinalIgnoreCase))
            {
                // The overlay is only returned. The operation.json on disk keeps its last reported
                // stage.
                return snapshot with
                {
                    Stage = ExtensionOperationStage.Completed,
                    Percent = 100,
                    Message = "نصب با موفقیت انجام شد و سایت دوباره در دسترس است.",
                    Error = null,
                    RolledBack = false,
                    UpdatedAtUtc = receipt.UpdatedAtUtc,
                };
            }

            if (string.Equals(receipt.Status, "error", StringComparison.OrdinalIgnoreCase))
            {
                return snapshot with
                {
                    Stage = ExtensionOperationStage.Failed,
                    Percent = 100,
                    Message = receipt.RolledBack
                        ? "عملیات ناموفق بود و نسخهٔ قبلی با موفقیت بازگردانده شد."
                        : "عملیات updater ناموفق بود.",
                    Error = receipt.Error ?? "خطای نامشخص updater.",
                    RolledBack = receipt.RolledBack,
                    UpdatedAtUtc = receipt.UpdatedAtUtc,
                };
            }

            // A receipt whose status is neither "completed" nor "error" leaves the snapshot
            // untouched.
            return snapshot;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            logger.LogWarning(ex, "Could not read extension operation {OperationId}.", operationId);
            // An unreadable or malformed receipt makes the whole operation report null, not just
            // its current snapshot.
            return null;
        }
    }

    private void Mutate(
        Guid operationId,
        Func<ExtensionOperationSnapshot, ExtensionOperationSnapshot?> transform)
    {
        lock (_gate)
        {
            var snapshot = Read(operationId);
            // A null from the transform means "no change", so nothing is written.
            if (snapshot is not null && transform(snapshot) is { } next) Write(next);
        }
    }

    private ExtensionOperationSnapshot? Read(Guid operationId)
    {
        try
        {
            var path = SnapshotPath(operationId);
            return File.Exists(path)
                ? JsonSerializer.Deserialize<ExtensionOperationSnapshot>(File.ReadAllText(path), Json)
                : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            logger.LogWarning(ex, "Could not load operation journal {OperationId}.", operationId);
            return null;
        }
    }

    private void Write(ExtensionOperationSnapshot snapshot)
    {
        var path = SnapshotPath(snapshot.OperationId);
        var directory = Path.GetDirectoryName(path)!;
        Directory.CreateDirectory(directory);

        // A fresh Guid in the temporary name keeps two writes from sharing a file.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(snapshot, Json));
            // The snapshot file is replaced by one move rather than rewritten in place.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // This runs on success too. After a successful move the temporary file is gone, and
            // deleting it is only cleanup after a failed write or move. Swallowing IOException
            // lets any original exception propagate.
            try { File.Delete(temporaryPath); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// These fields are bound from result.json.
    /// </summary>
    private sealed record UpdaterReceipt(
        string OperationId,
        string Status,
        string? Error,
        bool RolledBack,
        DateTime UpdatedAtUtc);
}
