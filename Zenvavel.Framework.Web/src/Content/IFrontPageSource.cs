/*
 * Contract for a keyed front page source with a display name, which builds a render result from a
 * render context.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Web.Content;

public interface IFrontPageSource
{
    string Key { get; }

    string DisplayName { get; }

    Task<ContentRenderResult> BuildAsync(
        FrontPageRenderContext context,
        CancellationToken cancellationToken = default);
}
