namespace Zenvavel.Framework.Core.Guides;

/// <summary>The guide topic the current page declares.</summary>
public interface IGuideContext
{
    GuideAudience Audience { get; }

    string? Key { get; }
}
