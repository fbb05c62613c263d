/*
 * Holds one static table of the player's interface texts. Each entry pairs the name the player
 * script uses with a translation key and a built-in Persian and English wording. Nothing here
 * picks a culture or looks up a translation; the table only supplies the names, keys and fallback
 * texts.
 */
namespace Zenvavel.Framework.Core.Media.Player;

/// <summary>
/// The player's interface texts: the name the player script knows each by, its translation key,
/// and its built-in Persian and English text.
/// </summary>
public static class VideoPlayerStrings
{
    /// <summary>
    /// Each Key is "player." followed by Name turned from camelCase to snake_case: seekBackward
    /// becomes player.seek_backward, and goLive becomes player.go_live. Keep that pattern when
    /// adding an entry. The list is built once, when the class is first used, and the getter
    /// returns that same instance every time.
    /// </summary>
    public static IReadOnlyList<(string Name, string Key, string Fa, string En)> Player { get; } =
    [
        ("play", "player.play", "پخش", "Play"),
        ("pause", "player.pause", "توقف", "Pause"),
        ("replay", "player.replay", "پخش دوباره", "Replay"),
        ("mute", "player.mute", "بی‌صدا", "Mute"),
        ("unmute", "player.unmute", "صدادار", "Unmute"),
        ("volume", "player.volume", "صدا", "Volume"),
        ("seekBackward", "player.seek_backward", "عقب", "Back"),
        ("seekForward", "player.seek_forward", "جلو", "Forward"),
        ("fullscreen", "player.fullscreen", "تمام‌صفحه", "Fullscreen"),
        ("exitFullscreen", "player.exit_fullscreen", "خروج از تمام‌صفحه", "Exit fullscreen"),
        ("pip", "player.pip", "تصویر در تصویر", "Picture in picture"),
        ("settings", "player.settings", "تنظیمات", "Settings"),
        ("speed", "player.speed", "سرعت پخش", "Speed"),
        ("normal", "player.normal", "عادی", "Normal"),
        ("quality", "player.quality", "کیفیت", "Quality"),
        ("auto", "player.auto", "خودکار", "Auto"),
        ("captions", "player.captions", "زیرنویس", "Captions"),
        ("captionsOff", "player.captions_off", "خاموش", "Off"),
        ("fit", "player.fit", "اندازهٔ تصویر", "Fit"),
        ("ambient", "player.ambient", "نور محیطی", "Ambient light"),
        ("stats", "player.stats", "آمار پخش", "Playback stats"),
        ("shortcuts", "player.shortcuts", "میان‌برهای صفحه‌کلید", "Keyboard shortcuts"),
        ("download", "player.download", "دریافت", "Download"),
        ("live", "player.live", "زنده", "Live"),
        ("goLive", "player.go_live", "رفتن به پخش زنده", "Go live"),
        ("resume", "player.resume", "ادامه از جایی که ماندید", "Resume where you left off"),
        ("loading", "player.loading", "در حال بارگذاری…", "Loading…"),
        ("error", "player.error", "پخش این ویدیو ممکن نشد.", "This video could not be played.")
    ];
}
