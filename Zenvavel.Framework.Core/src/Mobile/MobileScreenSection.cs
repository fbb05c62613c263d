namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A heading of the mobile app's menu. Every screen naming a section must describe it identically.</summary>
public sealed record MobileScreenSection(string Id, string Title, string? Icon, int Order);
