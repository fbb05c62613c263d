namespace Zenvavel.Platform.Features.Settings.Models;

/// <summary>One selectable <c>Source</c> front-page choice: its content-source key and display name.</summary>
public sealed record FrontPageSourceOption(string Key, string DisplayName);
