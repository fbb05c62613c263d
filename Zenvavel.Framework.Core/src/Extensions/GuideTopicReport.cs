namespace Zenvavel.Framework.Core.Extensions;

/// <summary>One guide topic this installation offers, reported with the heartbeat.</summary>
public sealed record GuideTopicReport(string Audience, string Key, string Title, string? Owner, string? Group);
