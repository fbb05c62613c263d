/*
 * Adds the platform's editor profile provider to the service container as a singleton, so its
 * preset profiles can be resolved through IEditorProfileProvider.
 */
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Framework.Core.Editor;
using Zenvavel.Framework.Web.Composition;
using Zenvavel.Platform.Features.Editor.Services;

namespace Zenvavel.Platform.Features.Editor;

/// <summary>
/// Registers the platform's default rich editor profiles.
/// </summary>
internal sealed class EditorRegistrar : IFeatureRegistrar
{
    public void Register(IZenvavelBuilder zenvavel)
    {
        zenvavel.Services.AddSingleton<IEditorProfileProvider, CoreEditorProfileProvider>();
    }
}
