using Microsoft.AspNetCore.Razor.Hosting;
using Zenvavel.Platform.Data;

namespace Zenvavel.Tests.Platform;

public sealed class CompiledViewsTests
{
    [Fact]
    public void MVC_finds_the_hand_compiled_views_and_the_installer_page_at_the_paths_they_name()
    {
        // MVC reads the assembly's compiled items through this loader.
        var paths = new RazorCompiledItemLoader().LoadItems(typeof(PlatformDbContext).Assembly)
            .Select(item => item.Identifier)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        Assert.Superset(
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "/Features/Sms/Views/SmsSend/Campaign.cshtml",
                "/Features/Sms/Views/SmsHistory/Details.cshtml",
                "/Features/Identity/Views/Shared/_TwoFactorRecoveryCodes.cshtml",
                "/Views/Shared/PanelError.cshtml",
                "/Views/Shared/_ProfileClock.cshtml",
                "/Views/Shared/_RevisionDiff.cshtml",
                "/Features/Installer/Views/Installer/Index.cshtml",
            },
            paths);
    }
}
