namespace Zenvavel.Platform.Features.Settings.Api;

/// <summary>One settings group a mobile client can show.</summary>
public sealed record MobileSettingsSectionItem(string Key, string Title, string Description, string Icon, bool CanWrite, string? SchemaRevision);
