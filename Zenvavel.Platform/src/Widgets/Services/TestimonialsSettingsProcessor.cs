/*
 * Returns the testimonials settings unchanged; no field is filtered or sanitized here.
 */
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Services;

internal sealed class TestimonialsSettingsProcessor : IWidgetSettingsProcessor
{
    public ValueTask<object> NormalizeAsync(object settings, CancellationToken cancellationToken = default)
        => ValueTask.FromResult(settings);
}
