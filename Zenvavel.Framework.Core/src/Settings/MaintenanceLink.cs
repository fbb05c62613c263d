namespace Zenvavel.Framework.Core.Settings;

/// <summary>A link shown under the text of the maintenance page.</summary>
public sealed class MaintenanceLink
{
    public string Label { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;
}
