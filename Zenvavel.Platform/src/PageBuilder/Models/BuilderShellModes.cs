namespace Zenvavel.Platform.Features.PageBuilder.Models;

/// <summary>The shell modes the builder can open in.</summary>
public static class BuilderShellModes
{
    /// <summary>A full page.</summary>
    public const string Page = "page";

    /// <summary>A reusable block.</summary>
    public const string Block = "block";

    /// <summary>A site layout.</summary>
    public const string Layout = "layout";

    /// <summary>
    /// Generic canvas/save fragment; scope derives from the design host partition.
    /// </summary>
    /// <remarks>
    /// Deliberately excludes contained block toolbars, format controls, and byte-target tails.
    /// Block and page shells layer those concerns outside this fragment.
    /// </remarks>
    public const string Surface = "surface";
}
