namespace Zenvavel.Platform.Features.Settings.Api;

/// <summary>One settings group a mobile client can show.</summary>
public sealed partial record MobileSettingsSectionItem;
