namespace Zenvavel.Framework.Core.Panels;

/// <summary>An action offered on a menu item, guarded by its own permission.</summary>
public sealed record PanelMenuAction(string Id, string DisplayName, string RequiredPermission);
