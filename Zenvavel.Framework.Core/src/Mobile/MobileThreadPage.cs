namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A page of a thread's messages, with the schema to draw them.</summary>
public sealed record MobileThreadPage(
    MobileThreadSchema Schema,
    IReadOnlyList<MobileThreadMessage> Messages,
    bool HasMore,
    int UnreadCount,
    int Page,
    int PageSize,
    int TotalItems);
