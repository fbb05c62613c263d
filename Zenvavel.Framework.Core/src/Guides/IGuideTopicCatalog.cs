namespace Zenvavel.Framework.Core.Guides;

public interface IGuideTopicCatalog
{
    IReadOnlyList<GuideTopic> All { get; }

    /// <summary>
    /// Finds a topic by audience and key together. Returns null when none matches.
    /// </summary>
    GuideTopic? Find(GuideAudience audience, string key);

    IReadOnlyList<GuideTopic> ForAudience(GuideAudience audience);
}
