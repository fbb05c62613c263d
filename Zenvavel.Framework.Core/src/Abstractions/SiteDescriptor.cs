namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>
/// One site of the catalogue: its id and name, and how requests reach it (a host, a path prefix,
/// or neither for the default site).
/// </summary>
public sealed record SiteDescriptor(int Id, string Name, string? Host = null, string PathPrefix = "")
{
    /// <summary>The id of the primary site, which owns every row written without another site.</summary>
    public const int PrimaryId = 1;

    /// <summary>The primary site: answers every host and path no other site claims.</summary>
    public static SiteDescriptor Primary { get; } = new(PrimaryId, "Default");
}
