namespace Zenvavel.Framework.Core.Navigation;

/// <summary>An object a menu item can link to, as offered in the menu editor's picker.</summary>
public sealed record MenuItemCandidate(Guid ObjectId, string Label, string? Detail);
