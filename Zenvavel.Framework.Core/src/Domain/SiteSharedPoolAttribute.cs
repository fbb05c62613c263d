namespace Zenvavel.Framework.Core.Domain;

/// <summary>
/// Puts a site-scoped entity in a sharing pool: its network-owned rows (site 0) are visible to the
/// sites that share the pool, and such rows may be written.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class SiteSharedPoolAttribute(string pool) : Attribute
{
    public string Pool { get; } = pool;
}
