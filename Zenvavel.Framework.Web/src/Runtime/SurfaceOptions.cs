namespace Zenvavel.Framework.Web.Runtime;

/// <summary>Settings of the site surface, section <c>Zenvavel:Surface</c>.</summary>
public sealed class SurfaceOptions
{
    public const string SectionName = "Zenvavel:Surface";

    /// <summary>API paths that stay open while the API is off but the site policy requires recovery.</summary>
    public string[] RecoveryPaths { get; set; } = [];
}
