/*
 * Picks which page of a thread to read, defaulting to page 1.
 */
namespace Zenvavel.Framework.Core.Mobile;

public sealed record MobileThreadQuery
{
    public int Page { get; init; } = 1;
}
