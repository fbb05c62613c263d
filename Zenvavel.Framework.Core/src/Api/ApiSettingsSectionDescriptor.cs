namespace Zenvavel.Framework.Core.Api;

/// <summary>How a settings section is listed and who may read and write it.</summary>
public sealed class ApiSettingsSectionDescriptor
{
    /// <summary>The section's key in <c>/api/core/settings/{key}</c>.</summary>
    public required string Key { get; init; }

    public required string Title { get; init; }

    public string Description { get; init; } = string.Empty;

    public required string ReadPermission { get; init; }

    public required string WritePermission { get; init; }

    public int Order { get; init; }

    /// <summary>How the section appears in the mobile app; null keeps it off mobile.</summary>
    public MobileSettingsAccess? Mobile { get; init; }
}
