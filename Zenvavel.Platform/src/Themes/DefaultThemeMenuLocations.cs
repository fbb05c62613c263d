using Zenvavel.Framework.Core.Navigation;

namespace Zenvavel.Platform.Features.Themes;

/// <summary>The menu locations the built-in "default" theme's layout renders: the header's and the footer's.</summary>
internal sealed class DefaultThemeMenuLocations : INavMenuLocationProvider
{
    public const string Primary = "primary";

    public const string Footer = "footer";

    public IEnumerable<NavMenuLocation> GetLocations() =>
    [
        new() { Id = Primary, DisplayName = "منوی اصلی", Description = "سربرگ سایت", Order = 10, MaxDepth = 3 },
        new() { Id = Footer, DisplayName = "منوی پانویس", Description = "پانویس سایت", Order = 20, MaxDepth = 1 },
    ];
}
