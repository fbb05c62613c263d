/*
 * Keeps a registry of mobile devices in the EF Core context. Registration takes an
 * already-redeemed pairing code and validates the public key. It checks that the code's user is
 * active and holds the connect permission. It then rejects a key already bound to a device and
 * enforces the per-user cap on unrevoked devices. Finally it adds the device, stamps the code
 * consumed and saves both together. TouchAsync writes heartbeat columns straight to the database,
 * RevokeAsync marks a device revoked before asking the session issuer to end its sessions, and
 * every free-text input passes through Clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.MobileAccess.Domain;

namespace Zenvavel.Platform.Features.MobileAccess.Services
{
    /// <summary>The device registry: register a device from a redeemed pairing code, keep
    /// <c>LastSeen</c> fresh, and revoke (ending that device's sessions in the same
    /// step).</summary>
    public sealed class MobileDeviceService
    {
        private readonly PlatformDbContext _db;
        private readonly ISettingsService _settings;
        private readonly IUserDirectory _users;
        private readonly IApiSessionIssuer _sessions;
        private readonly IActivityLogger _activityLogger;
        private readonly IClock _clock;

        public MobileDeviceService(
            PlatformDbContext db,
            ISettingsService settings,
            IUserDirectory users,
            IApiSessionIssuer sessions,
            IActivityLogger activityLogger,
            IClock clock)
        {
            _db = db;
            _settings = settings;
            _users = users;
            _sessions = sessions;
            _activityLogger = activityLogger;
            _clock = clock;
        }

        /// <summary>
        /// Returns at most the 200 newest devices by creation time, untracked, so callers cannot
        /// save edits through these instances.
        /// </summary>
        public async Task<IReadOnlyList<MobileDevice>> ListAsync(CancellationToken cancellationToken) =>
            await _db.Set<MobileDevice>().AsNoTracking()
                .OrderByDescending(device => device.CreatedOnUtc)
                .Take(200)
                .ToListAsync(cancellationToken).ConfigureAwait(false);

        /// <summary>The live (not revoked) device for a key thumbprint.</summary>
        public Task<MobileDevice?> FindLiveByThumbprintAsync(string thumbprint,
            CancellationToken cancellationToken) =>
            _db.Set<MobileDevice>().AsNoTracking()
                .FirstOrDefaultAsync(device =>
                    device.PublicKeyThumbprint == thumbprint
                    && device.RevokedOnUtc == null, cancellationToken);

        /// <summary>
        /// Allocates the device from an already-redeemed pairing code: re-checks the key
        /// (taken?) and the user's device cap, binds the device, and burns the code in ONE
        /// save.
        /// </summary>
        public async Task<Result<MobileDevice>> RegisterAsync(
            PairingRedemption redemption, string publicKeySpki,
            MobileDeviceDescription description, string? ip,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(redemption);
            ArgumentNullException.ThrowIfNull(description);
            MobilePairingCode code = redemption.Code;
            MobileAccessSettings settings = await _settings
                .GetAsync<MobileAccessSettings>(cancellationToken).ConfigureAwait(false);

            // The key is checked before any lookup, so a malformed key fails as mobile.bad_key
            // without touching the user directory or database.
            if (!MobileDeviceProofValidator.IsValidPublicKey(publicKeySpki))
            {
                return Result.Failure<MobileDevice>(new Error(
                    "mobile.bad_key", "کلید عمومی دستگاه معتبر نیست."));
            }

            // The thumbprint serves both the uniqueness check below and the shortened value
            // written to the activity log.
            string thumbprint = MobileDeviceProofValidator.Thumbprint(publicKeySpki);

            UserDirectoryEntry? owner = await _users.FindAsync(code.UserId, cancellationToken)
                .ConfigureAwait(false);
            // The property pattern fails for a missing user as well as an inactive one, and
            // short-circuiting means the permission query runs only for an active user.
            if (owner is not { IsActive: true }
                || !await _users.IsUserGrantedPermissionAsync(code.UserId,
                    "admin.mobile.connect", cancellationToken).ConfigureAwait(false))
            {
                return Result.Failure<MobileDevice>(new Error(
                    "mobile.user_not_permitted",
                    "این حساب اجازهٔ اتصال به اپ موبایل را ندارد."));
            }

            // Unlike FindLiveByThumbprintAsync there is no RevokedOnUtc filter, so a key once used
            // by a device stays taken even after that device is revoked.
            bool keyTaken = await _db.Set<MobileDevice>().AnyAsync(
                device => device.PublicKeyThumbprint == thumbprint, cancellationToken)
                .ConfigureAwait(false);
            if (keyTaken)
            {
                return Result.Failure<MobileDevice>(new Error(
                    "mobile.key_in_use", "این کلید قبلاً برای دستگاه دیگری ثبت شده است."));
            }

            int alive = await _db.Set<MobileDevice>().CountAsync(
                device => device.UserId == code.UserId
                    && device.RevokedOnUtc == null, cancellationToken).ConfigureAwait(false);
            // Only unrevoked devices count: with a cap of 3, two live devices plus one revoked
            // gives alive = 2 and passes, while three live devices are rejected.
            if (alive >= settings.MaxDevicesPerUser)
            {
                return Result.Failure<MobileDevice>(new Error(
                    "mobile.device_limit",
                    "این حساب به سقف دستگاه\u200Cهای مجاز رسیده است."));
            }

            DateTimeOffset now = _clock.UtcNow;
            // A blank or missing description name falls back to the pairing code's name, and
            // LastSeen starts at the same instant the code is stamped consumed.
            var device = new MobileDevice
            {
                Name = Clean(description.Name, 128) ?? code.Name,
                UserId = code.UserId,
                AuthorizedByUserId = code.IssuedByUserId,
                MultiFactor = code.MultiFactor,
                PublicKey = publicKeySpki,
                PublicKeyThumbprint = thumbprint,
                Platform = Clean(description.Platform, 32),
                DeviceModel = Clean(description.Model, 128),
                AppVersion = Clean(description.AppVersion, 32),
                LastSeenOnUtc = now,
                LastSeenIp = Clean(ip, 64)
            };
            _db.Add(device);
            // The code's consumption fields are set before the save, so the new device and the
            // spent code are persisted by the one SaveChangesAsync call.
            code.ConsumedOnUtc = now;
            code.ConsumedByDeviceId = device.Id;
            code.ConsumedIp = Clean(ip, 64);

            try
            {
                // The checks above are separate queries from this save; any DbUpdateException
                // raised here is reported as mobile.pairing_conflict instead of propagating.
                await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (DbUpdateException)
            {
                return Result.Failure<MobileDevice>(new Error(
                    "mobile.pairing_conflict",
                    "این کد یا کلید هم\u200Cزمان توسط درخواست دیگری استفاده شد."));
            }

            // Only the first 12 characters of the thumbprint go into the log entry.
            await _activityLogger.LogAsync("mobile.device.paired", nameof(MobileDevice),
                device.Id.ToString(),
                $"name={device.Name}; user={owner.UserName}; jkt={thumbprint[..12]}",
                cancellationToken).ConfigureAwait(false);
            return Result.Success(device);
        }

        /// <summary>The heartbeat: refreshes <c>LastSeen</c> and the last IP, and keeps the
        /// app version when one is given. Best-effort: a failed update just skips the
        /// beat.</summary>
        public async Task TouchAsync(Guid deviceId, string? ip, string? appVersion,
            CancellationToken cancellationToken)
        {
            DateTimeOffset now = _clock.UtcNow;
            // The version is cleaned outside the update expression, so a blank version becomes
            // null and the coalesce below keeps the stored AppVersion.
            string? version = Clean(appVersion, 32);
            try
            {
                // ExecuteUpdateAsync issues a direct UPDATE without loading the entity; an unknown
                // deviceId matches zero rows and returns silently.
                await _db.Set<MobileDevice>().Where(device => device.Id == deviceId)
                    .ExecuteUpdateAsync(setters => setters
                        .SetProperty(device => device.LastSeenOnUtc, now)
                        .SetProperty(device => device.LastSeenIp, Clean(ip, 64))
                        .SetProperty(device => device.AppVersion,
                            device => version ?? device.AppVersion),
                        cancellationToken).ConfigureAwait(false);
            }
            catch (DbUpdateException)
            {
            }
        }

        /// <summary>Revokes a device and ends its sessions in the same step. Revoking twice
        /// is a no-op success. Returns the number of sessions ended.</summary>
        public async Task<Result<int>> RevokeAsync(Guid id, string? reason,
            CancellationToken cancellationToken)
        {
            MobileDevice? device = await _db.Set<MobileDevice>()
                .FirstOrDefaultAsync(candidate => candidate.Id == id, cancellationToken)
                .ConfigureAwait(false);
            if (device is null)
            {
                return Result.Failure<int>(new Error(
                    "mobile.device_missing", "این دستگاه یافت نشد."));
            }

            // Revocation is stamped only once, so a repeat call keeps the first timestamp and
            // reason and skips the save.
            if (device.RevokedOnUtc is null)
            {
                device.RevokedOnUtc = _clock.UtcNow;
                device.RevokedReason = Clean(reason, 128);
                await _db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            // Sessions are ended on every call, including a repeat revoke, so a second call can
            // still close sessions; ended may be 0.
            int ended = await _sessions.RevokeDeviceSessionsAsync(id, "device-revoked",
                cancellationToken).ConfigureAwait(false);
            // The log records the reason as passed in, not the trimmed and truncated value stored
            // on the device.
            await _activityLogger.LogAsync("mobile.device.revoked", nameof(MobileDevice),
                device.Id.ToString(),
                $"name={device.Name}; sessions_ended={ended}; reason={reason}",
                cancellationToken).ConfigureAwait(false);
            return Result.Success(ended);
        }

        /// <summary>
        /// Turns null, empty or whitespace into null, otherwise trims and truncates: "  Pixel 8  "
        /// with length 4 becomes "Pixe".
        /// </summary>
        private static string? Clean(string? value, int length)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string trimmed = value.Trim();
            return trimmed.Length > length ? trimmed[..length] : trimmed;
        }
    }
}
