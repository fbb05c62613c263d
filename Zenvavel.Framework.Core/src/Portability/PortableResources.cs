using System.Text.Json;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Portability;

/// <summary>A kind of content that can travel between sites as a JSON file (a form, a template, translations, ...).</summary>
public sealed record PortableResourceDescriptor
{
    /// <summary>Stable kind name written into exported files.</summary>
    public required string Kind { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>Start of exported file names, e.g. "form" for "form-contact.json".</summary>
    public required string FileStem { get; init; }

    /// <summary>Version of the payload shape written into exported files.</summary>
    public int SchemaVersion { get; init; } = 1;

    /// <summary>Permission needed to export or import this kind.</summary>
    public string? RequiredPermission { get; init; }

    /// <summary>Largest file accepted for import.</summary>
    public int MaxBytes { get; init; } = 4 * 1024 * 1024;
}

/// <summary>Declares portable resource kinds.</summary>
public interface IPortableResourceProvider
{
    IEnumerable<PortableResourceDescriptor> GetResources();
}

/// <summary>Every declared portable resource kind.</summary>
public interface IPortableResourceRegistry
{
    IReadOnlyList<PortableResourceDescriptor> All { get; }

    PortableResourceDescriptor? Find(string kind);
}

/// <summary>One item as exported: its name and its payload.</summary>
public sealed record PortableExport(string Name, JsonElement Payload);

/// <summary>A file being imported, as read from its wrapper.</summary>
public sealed record PortableEnvelope
{
    public required string Kind { get; init; }

    public int SchemaVersion { get; init; } = 1;

    /// <summary>The name the item had where it was exported.</summary>
    public required string Name { get; init; }

    public DateTimeOffset? ExportedAtUtc { get; init; }

    public JsonElement Payload { get; init; }
}

/// <summary>What an import does when the item already exists.</summary>
public enum PortableImportMode
{
    /// <summary>Always make a new item.</summary>
    CreateNew,
    /// <summary>Overwrite the existing item.</summary>
    Replace,
    /// <summary>Leave what exists alone and add only what is missing.</summary>
    SkipIfPresent,
}

public sealed record PortableImportOptions
{
    public PortableImportMode Mode { get; init; }

    /// <summary>Name for the imported item; null keeps the exported one.</summary>
    public string? Name { get; init; }

    /// <summary>The existing item to replace.</summary>
    public string? TargetId { get; init; }

    /// <summary>Kind-specific settings, e.g. the culture of translations.</summary>
    public IReadOnlyDictionary<string, string> Arguments { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>A kind-specific setting, or null when absent or blank.</summary>
    public string? Argument(string key)
        => Arguments.TryGetValue(key, out var value) && !string.IsNullOrWhiteSpace(value) ? value : null;
}

public enum PortableChangeAction
{
    Create,
    Update,
    Skip,
}

/// <summary>The names the import handlers use for the same modes and actions.</summary>
public static class PortableImportNames
{
    extension(PortableImportMode)
    {
        /// <summary>Same as <see cref="PortableImportMode.CreateNew"/>.</summary>
        public static PortableImportMode Create => PortableImportMode.CreateNew;

        /// <summary>Same as <see cref="PortableImportMode.SkipIfPresent"/>: an existing item is left alone.</summary>
        public static PortableImportMode Skip => PortableImportMode.SkipIfPresent;

        /// <summary>Same as <see cref="PortableImportMode.SkipIfPresent"/>: only missing entries are added.</summary>
        public static PortableImportMode Append => PortableImportMode.SkipIfPresent;

        /// <summary>Same as <see cref="PortableImportMode.SkipIfPresent"/>: only missing entries are created.</summary>
        public static PortableImportMode CreateOnly => PortableImportMode.SkipIfPresent;
    }

    extension(PortableChangeAction)
    {
        public static PortableChangeAction Created => PortableChangeAction.Create;

        public static PortableChangeAction Replaced => PortableChangeAction.Update;

        public static PortableChangeAction Unchanged => PortableChangeAction.Skip;
    }
}

/// <summary>One change an import would make.</summary>
public sealed record PortableImportChange(PortableChangeAction Action, string Label, string Detail);

/// <summary>What an import would do, shown before it runs.</summary>
public sealed record PortableImportPlan
{
    public string Name { get; init; } = string.Empty;

    public required string Message { get; init; }

    public IReadOnlyList<PortableImportChange> Changes { get; init; } = [];

    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>False when the file cannot be imported; <see cref="Message"/> says why.</summary>
    public bool CanApply { get; init; } = true;

    public static PortableImportPlan Refused(string message) => new() { Message = message, CanApply = false };
}

/// <summary>What an import did.</summary>
public sealed record PortableImportOutcome(string Id, string Name, bool CreatedNew, int ApproximateElementCount)
{
    /// <summary>The same flag as <see cref="CreatedNew"/>.</summary>
    public bool Created => CreatedNew;

    /// <summary>The same number as <see cref="ApproximateElementCount"/>.</summary>
    public int Count => ApproximateElementCount;
}

/// <summary>Exports, inspects and imports one portable resource kind.</summary>
public interface IPortableResourceHandler
{
    string Kind { get; }

    /// <summary>Null when there is no such item.</summary>
    Task<PortableExport?> ExportAsync(string id, CancellationToken cancellationToken = default);

    Task<PortableImportPlan> InspectAsync(PortableEnvelope envelope, PortableImportOptions options, CancellationToken cancellationToken = default);

    Task<Result<PortableImportOutcome>> ImportAsync(PortableEnvelope envelope, PortableImportOptions options, CancellationToken cancellationToken = default);

    /// <summary>Reads a file in an older, unwrapped format; null when the document is not one.</summary>
    PortableExport? TryReadLegacy(JsonElement document) => null;
}

/// <summary>An exported file ready to download.</summary>
public sealed record PortableFile(string FileName, byte[] Content);

/// <summary>Export and import of portable resources, checked against each kind's permission and limits.</summary>
public interface IPortabilityService
{
    Task<Result<PortableFile>> ExportAsync(string kind, string? id, CancellationToken cancellationToken = default);

    Task<Result<PortableImportPlan>> InspectAsync(string kind, string json, PortableImportOptions options, CancellationToken cancellationToken = default);

    Task<Result<PortableImportOutcome>> ImportAsync(string kind, string json, PortableImportOptions options, CancellationToken cancellationToken = default);
}
