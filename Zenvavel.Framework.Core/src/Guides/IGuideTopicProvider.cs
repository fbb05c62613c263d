namespace Zenvavel.Framework.Core.Guides;

public interface IGuideTopicProvider
{
    /// <summary>
    /// Yields the guide topics this provider contributes.
    /// </summary>
    IEnumerable<GuideTopic> GetTopics();
}
