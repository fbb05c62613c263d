namespace Zenvavel.Platform.Features.Menus.Models;

/// <summary>Location id → Menu id (or null to clear it).</summary>
public sealed class MenuLocationsSaveRequest
{
    /// <summary>
    /// A null value clears that location.
    /// </summary>
    public Dictionary<string, Guid?> Assignments { get; set; } = new();
}
