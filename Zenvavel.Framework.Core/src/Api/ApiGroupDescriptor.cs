namespace Zenvavel.Framework.Core.Api;

/// <summary>An API group: one Swagger document, selected on controllers by its system name.</summary>
public sealed class ApiGroupDescriptor
{
    public required string SystemName { get; init; }

    public required string Title { get; init; }

    public string? Description { get; init; }

    public string Version { get; init; } = "v1";

    public int Order { get; init; }
}
