namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>One left-hand panel of the menu editor: an entity-backed source, or the Custom link panel.</summary>
/// <param name="SourceType">The Nav source key.</param>
/// <param name="Group">The section heading the panel is listed under.</param>
public sealed record MenuSourcePanel(string SourceType, string DisplayName, string Group, int Order);
