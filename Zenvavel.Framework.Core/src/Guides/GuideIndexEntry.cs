namespace Zenvavel.Framework.Core.Guides;

/// <summary>One published guide in the service's index; Revision changes with each publication.</summary>
public sealed record GuideIndexEntry(string Key, string Revision);
