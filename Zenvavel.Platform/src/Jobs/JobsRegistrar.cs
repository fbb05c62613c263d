/*
 * Registers the jobs permission provider and admin menu provider as singletons under their
 * framework interfaces, adding them beside any other providers registered for the same interfaces.
 */
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Composition;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvavel.Platform.Features.Jobs;

internal sealed class JobsRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        ArgumentNullException.ThrowIfNull(zenvavel);
        zenvavel.Services.AddSingleton<IPermissionProvider, JobsPermissionProvider>();
        zenvavel.Services.AddSingleton<IAdminMenuProvider, JobsAdminMenuProvider>();
    }
}
