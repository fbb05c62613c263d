/*
 * Turns the stored maintenance settings into state for the admin screen and applies admin changes
 * to them. Every write loads the current settings through the settings service, changes them in
 * memory, stamps the current user and UTC time, and saves the whole object back. The mode switch
 * and token regeneration then write an activity log entry, while StampAsync only saves. Describe
 * builds the returned MaintenanceState and reuses LockoutReason, so one rule decides both whether
 * switching on is refused and whether the screen shows it as possible.
 */
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Maintenance;
using Zenvavel.Framework.Core.Settings;
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Zenvavel.Platform.Features.Maintenance.Services
{
    public sealed class MaintenanceSwitchService
    {
        private readonly ISettingsService _settings;
        private readonly IActivityLogger _activityLogger;
        private readonly ICurrentUser _currentUser;

        public MaintenanceSwitchService(ISettingsService settings, IActivityLogger activityLogger,
            ICurrentUser currentUser)
        {
            _settings = settings;
            _activityLogger = activityLogger;
            _currentUser = currentUser;
        }

        /// <summary>
        /// The stored policy is evaluated against the clock on each call, so IsHoldingNow can
        /// change between two calls with no save in between.
        /// </summary>
        public async Task<MaintenanceState> GetStateAsync(CancellationToken cancellationToken = default)
            => Describe(await _settings.GetAsync<MaintenanceSettings>(cancellationToken).ConfigureAwait(false));

        /// <summary>
        /// The steps run in a fixed order: check the value, load, refuse an unsafe switch-on,
        /// adjust the window, stamp, save, then log. The via argument appears only in the log
        /// detail.
        /// </summary>
        public async Task<Result<MaintenanceState>> SetModeAsync(MaintenanceMode mode, string via,
            CancellationToken cancellationToken = default)
        {
            // A crafted request may carry any number; only the defined modes are accepted.
            if (!Enum.IsDefined(mode))
                return Result.Failure<MaintenanceState>(new Error("maintenance.mode_invalid", "وضعیت درخواستی معتبر نیست."));

            MaintenanceSettings stored = await _settings.GetAsync<MaintenanceSettings>(cancellationToken).ConfigureAwait(false);

            // Off skips the lockout check, so turning maintenance off is never refused for lack of
            // an exemption.
            if (mode != MaintenanceMode.Off)
            {
                // Turning maintenance on must leave at least one way back in.
                string blocked = LockoutReason(stored);
                if (blocked != null) return Result.Failure<MaintenanceState>(new Error("maintenance.would_lock_out", blocked));
            }

            // Switching on means "now": a window that has already ended is dropped, and so is a
            // start time still in the future.
            stored.Mode = mode;
            bool on = mode != MaintenanceMode.Off;
            if (on)
            {
                // The end test includes equality, so an end time exactly at now is cleared. A
                // start time exactly at now is kept, because only a strictly later start counts as
                // not yet reached.
                if (stored.EndsAtUtc is { } stale && stale <= DateTime.UtcNow) stored.EndsAtUtc = null;
                if (stored.StartsAtUtc is { } notYet && notYet > DateTime.UtcNow) stored.StartsAtUtc = null;
            }
            // The stamp is set before saving so it is written in the same save as the mode change.
            Stamp(stored);

            Result saved = await _settings.SaveAsync(stored, cancellationToken).ConfigureAwait(false);
            // Returning here on failure means the activity log only records changes that were
            // saved.
            if (saved.IsFailure) return Result.Failure<MaintenanceState>(saved.Error);

            // Passing CancellationToken.None means a cancelled request cannot skip the log entry
            // once the save has gone through.
            await _activityLogger.LogAsync("settings.maintenance_toggled", "Settings",
                MaintenanceSettings.SettingsKey, $"mode={mode};via={via}", CancellationToken.None).ConfigureAwait(false);
            // Describes the object just saved rather than reloading it from the settings service.
            return Result.Success(Describe(stored));
        }

        /// <summary>
        /// Overwrites the bypass token with a fresh one. No lockout check applies, since the stored
        /// mode is left unchanged.
        /// </summary>
        public async Task<Result> RegenerateTokenAsync(string via,
            CancellationToken cancellationToken = default)
        {
            MaintenanceSettings stored = await _settings.GetAsync<MaintenanceSettings>(cancellationToken).ConfigureAwait(false);
            stored.BypassToken = NewToken();
            Stamp(stored);

            Result saved = await _settings.SaveAsync(stored, cancellationToken).ConfigureAwait(false);
            if (saved.IsFailure) return saved;

            await _activityLogger.LogAsync("settings.maintenance_token_regenerated", "Settings",
                MaintenanceSettings.SettingsKey, "via=" + via, CancellationToken.None).ConfigureAwait(false);
            return Result.Success();
        }

        // Records who last touched the maintenance settings.
        public async Task<Result> StampAsync(CancellationToken cancellationToken = default)
        {
            // Saves the settings with only the stamp changed, writes no activity entry, and
            // returns the save result as it is.
            MaintenanceSettings stored = await _settings.GetAsync<MaintenanceSettings>(cancellationToken).ConfigureAwait(false);
            Stamp(stored);
            return await _settings.SaveAsync(stored, cancellationToken).ConfigureAwait(false);
        }

        // Null when an allowed IP or the bypass permission still lets someone in; otherwise the reason.
        internal static string LockoutReason(MaintenanceSettings stored)
            => stored.AllowedIps.Count != 0 || stored.AllowBypassPermission ? null
                : "ابتدا در تنظیمات، حداقل یک نشانی IP استثنا ثبت کنید یا «دسترسی دارندگان مجوز عبور» را روشن کنید.";

        /// <summary>
        /// For example, with no allowed IPs and AllowBypassPermission false, CanSwitchOn is false
        /// and Blocked carries the message, whatever the current mode.
        /// </summary>
        private static MaintenanceState Describe(MaintenanceSettings stored)
        {
            string blocked = LockoutReason(stored);
            return new MaintenanceState(
                stored.Mode.ToString(), Label(stored.Mode),
                stored.ToPolicy().IsHoldingAt(DateTime.UtcNow),
                stored.StartsAtUtc, stored.EndsAtUtc, stored.RetryAfterSeconds,
                blocked == null, blocked,
                stored.LastChangedBy, stored.LastChangedAtUtc);
        }

        /// <summary>
        /// Any mode other than Maintenance or ComingSoon, including Off, is shown as available.
        /// </summary>
        private static string Label(MaintenanceMode mode) => mode switch
        {
            MaintenanceMode.Maintenance => "در حال تعمیر",
            MaintenanceMode.ComingSoon => "به\u200cزودی",
            _ => "در دسترس",
        };

        /// <summary>
        /// Changes only the object passed in; the caller must save it for the stamp to persist.
        /// </summary>
        private void Stamp(MaintenanceSettings stored)
        {
            stored.LastChangedBy = _currentUser.UserName;
            stored.LastChangedAtUtc = DateTime.UtcNow;
        }

        // 160 bits, url-safe base64.
        private static string NewToken()
            => Convert.ToBase64String(RandomNumberGenerator.GetBytes(20))
                .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}
