namespace Zenvavel.Framework.Core.Domain;

/// <summary>Allows a site-scoped entity without a sharing pool to hold network-owned rows (site 0).</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class SiteNetworkRowsAttribute : Attribute;
