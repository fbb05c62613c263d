using Zenvavel.Framework.Core.Guides;

namespace Zenvavel.Framework.Web.Guides;

/// <summary>The guide topic the current endpoint declares with <see cref="GuideAttribute"/>, if any.</summary>
internal sealed class GuideContext(IHttpContextAccessor accessor) : IGuideContext
{
    // Endpoint metadata lists the controller's attributes before the action's, so the last one is the most specific.
    private GuideAttribute? Declared => accessor.HttpContext?.GetEndpoint()?.Metadata.GetMetadata<GuideAttribute>();

    public GuideAudience Audience => Declared?.Audience ?? GuideAudience.Public;

    public string? Key => Declared?.Key;
}
