using System.Text.Json;
using Zenvavel.Framework.Web.PageBuilder;

namespace Zenvavel.Platform.Features.PageBuilder.Models;

/// <summary>
/// Platform-owned ViewModel for page-builder shell views. Platform builders (Blocks,
/// Layouts, AdminSurface) need an explicit back URL, hidden entity fields, and language
/// information. Keeping those fields in the Platform assembly means base framework
/// modules never reference platform-specific shell semantics.
/// </summary>
public sealed record BuilderShellViewModel
{
    /// <summary>Shell mode: a block, a layout, an admin surface, or a page.</summary>
    public required string Mode { get; init; }

    public required Guid EntityId { get; init; }

    /// <summary>
    /// Guid of the translation row being edited. Multilingual builders
    /// (Blocks, Layouts, AdminSurface) can carry several translation rows per entity.
    /// </summary>
    public Guid TranslationId { get; init; }

    public required string Title { get; init; }

    public string? Slug { get; init; }

    public bool IsPublished { get; init; }

    public string? Culture { get; init; }

    public string? NativeLanguageName { get; init; }

    /// <summary>
    /// Defaults to an empty list rather than null, so views can iterate it when no languages are
    /// supplied.
    /// </summary>
    public IReadOnlyList<PageBuilderLanguageInfo> Languages { get; init; } = Array.Empty<PageBuilderLanguageInfo>();

    /// <summary>URL that returns the current document JSON for the editor.</summary>
    public required string DocumentUrl { get; init; }

    /// <summary>URL that persists the editor document JSON.</summary>
    public required string SaveUrl { get; init; }

    /// <summary>URL the editor canvas loads for live preview.</summary>
    public required string CanvasUrl { get; init; }

    /// <summary>
    /// Path used when fetching a component HTML fragment. Defaults to
    /// <c>/builder/fragment</c>.
    /// </summary>
    public string? FragmentUrl { get; init; } = "/builder/fragment";

    public required string BackUrl { get; init; }

    public required string BackTitle { get; init; }

    public string? PreviewUrl { get; init; }

    public string? PublishUrl { get; init; }

    public string? PageSettingsUrl { get; init; }

    public string? PageStatusUrl { get; init; }

    public string? SeoContentUrl { get; init; }

    public string? SurfaceId { get; init; }

    public string? SurfaceKey { get; init; }

    public string? BadgeText { get; init; }

    public string? BadgeIcon { get; init; }

    public string? SaveLabel { get; init; }

    public string? SavedMessage { get; init; }

    public string? ResetUrl { get; init; }

    /// <summary>Whether <see cref="Mode"/> is 'block' (case-sensitive).</summary>
    public bool IsBlockMode => string.Equals(Mode, "block", StringComparison.Ordinal);

    /// <summary>
    /// Uses an ordinal comparison, so "Layout" or "LAYOUT" does not match and mode strings must be
    /// passed in lowercase.
    /// </summary>
    public bool IsLayoutMode => string.Equals(Mode, "layout", StringComparison.Ordinal);

    /// <summary>
    /// Matches only the exact lowercase "surface", the same way the block and layout checks do.
    /// </summary>
    public bool IsSurfaceMode => string.Equals(Mode, "surface", StringComparison.Ordinal);

    /// <summary>
    /// True for every mode other than exactly "page". That includes block, layout, surface and any
    /// unrecognised or differently cased value.
    /// </summary>
    public bool IsFragmentMode => !string.Equals(Mode, "page", StringComparison.Ordinal);
}

/// <summary>
/// As a positional record, its equality compares Nodes by list reference, not by the nodes the list
/// contains.
/// </summary>
public sealed record BlockCanvasViewModel(
    Guid BlockId,
    string Name,
    IReadOnlyList<PageBuilderNode> Nodes,
    bool EditMode);
