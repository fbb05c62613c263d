namespace Zenvavel.Framework.Core.Seo;

/// <summary>A robots.txt group: its user agents, their rules and comments written above them.</summary>
public sealed record RobotsGroup(IReadOnlyList<string> UserAgents, IReadOnlyList<RobotsRule> Rules)
{
    public IReadOnlyList<string> Comments { get; init; } = [];
}
