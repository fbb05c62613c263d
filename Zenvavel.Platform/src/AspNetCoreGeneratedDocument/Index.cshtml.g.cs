#pragma warning disable 1591

namespace AspNetCoreGeneratedDocument
{
    #line default
    using System.Threading.Tasks;
    using global::Microsoft.AspNetCore.Builder;
    using global::Microsoft.AspNetCore.Authentication;
    using global::Microsoft.AspNetCore.Authorization;
    using global::Microsoft.AspNetCore.Components;
    using global::Microsoft.AspNetCore.Diagnostics;
    using global::Microsoft.AspNetCore.Hosting;
    using global::Microsoft.AspNetCore.Http;
    using global::Microsoft.AspNetCore.Mvc;
    using global::Microsoft.AspNetCore.Mvc.Rendering;
    using global::Microsoft.AspNetCore.Mvc.ViewFeatures;

    internal sealed partial class Features_Installer_Views_Installer_Index : global::Microsoft.AspNetCore.Mvc.Razor.RazorPage<Zenvavel.Platform.Features.Installer.Models.InstallRequest>
    {
        private sealed partial class act
        {
            internal async Task scy()
            {
                scs.WriteLiteral("فارسی (fa-IR)");
            }

            internal async Task scz()
            {
                scs.WriteLiteral("English (en-US)");
            }
        }
    }
}
#pragma warning restore 1591
