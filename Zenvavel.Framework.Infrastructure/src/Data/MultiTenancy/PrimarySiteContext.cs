using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Infrastructure.Data.MultiTenancy;

/// <summary>
/// The site context of work that runs before any site resolution exists (installation, design time): always the
/// primary site.
/// </summary>
public sealed class PrimarySiteContext : ISiteContext
{
    public static PrimarySiteContext Instance { get; } = new();

    private PrimarySiteContext() { }

    public int SiteId => SiteDescriptor.Primary.Id;

    public string Name => SiteDescriptor.Primary.Name;
}
