using Zenvavel.Framework.Core.Mobile;

namespace Zenvavel.Platform.Features.MobileAccess.Api;

/// <summary>One notification channel together with its count and latest event.</summary>
public sealed record MobileNotificationSourceView(
    string Key,
    string Title,
    string Description,
    string Icon,
    string ScreenKey,
    string MenuId,
    MobileBadgeTone Tone,
    long Count,
    MobileNotificationEvent? Latest,
    string? Problem);
