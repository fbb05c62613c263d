namespace Zenvavel.Framework.Core.Seo;

/// <summary>An Allow or Disallow line of robots.txt.</summary>
public sealed record RobotsRule(RobotsDirective Directive, string Path)
{
    public override string ToString() => $"{Directive}: {Path}";
}

public enum RobotsDirective
{
    Allow,
    Disallow,
}
