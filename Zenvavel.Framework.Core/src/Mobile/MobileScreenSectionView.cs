namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A menu section as the app receives it.</summary>
public sealed record MobileScreenSectionView(string Id, string Title, string? Icon, int Order);
