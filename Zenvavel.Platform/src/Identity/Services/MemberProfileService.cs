/*
 * Reads and updates a member's own profile through ASP.NET Core Identity's UserManager. It builds
 * a view model with completion status and linked external logins, saves profile edits, unlinks an
 * external login and sets a first password. Completion requirements are read from the registration
 * confirmation settings on each call, and both GetAsync and SaveAsync evaluate them through
 * MemberProfileCompletion. Avatar ids are checked against the first registered widget media
 * provider, if there is one. Each successful change is written to the activity logger, and only
 * after the store operation has succeeded.
 */
using System.Linq;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security.ExternalAuth;
using Zenvavel.Framework.Core.Widgets;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Validation;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Models;

namespace Zenvavel.Platform.Features.Identity.Services;

public sealed class MemberProfileService
{
    private UserManager<AppUser> userManager;
    private IRegistrationSourceCatalog registrationSources;
    private IExternalLoginProviderCatalog providerCatalog;
    private IExternalLoginStateProvider providerStates;
    private IActivityLogger activityLogger;
    private ISettingsService settings;
    /// <summary>
    /// Only the first provider from the injected sequence is used. With none registered this is
    /// null, and avatars then resolve to null both when reading and when saving.
    /// </summary>
    private readonly IWidgetMediaProvider? _mediaProvider;
    /// <summary>
    /// The same message is returned when the mobile number is taken and when the store update
    /// fails, so only the error code tells these cases apart.
    /// </summary>
    private const string ContactUnavailableMessage = "ذخیرهٔ این اطلاعات ممکن نشد. اطلاعات را بررسی و دوباره تلاش کنید.";

    public MemberProfileService(
        UserManager<AppUser> userManager,
        IRegistrationSourceCatalog registrationSources,
        IExternalLoginProviderCatalog providerCatalog,
        IExternalLoginStateProvider providerStates,
        IActivityLogger activityLogger,
        ISettingsService settings,
        IEnumerable<IWidgetMediaProvider> mediaProviders)
    {
        this.userManager = userManager;
        this.registrationSources = registrationSources;
        this.providerCatalog = providerCatalog;
        this.providerStates = providerStates;
        this.activityLogger = activityLogger;
        this.settings = settings;
        _mediaProvider = mediaProviders.FirstOrDefault();
    }
    /// <summary>
    /// Settings are fetched on every call and not cached here, so a changed requirement takes
    /// effect on the next profile read or save.
    /// </summary>
    public async Task<ProfileCompletionPolicy> GetCompletionPolicyAsync(
        CancellationToken cancellationToken = default)
    {
        var settings = await this.settings
            .GetAsync<RegistrationConfirmationSettings>(cancellationToken)
            .ConfigureAwait(false);

        return new ProfileCompletionPolicy(
            settings.RequireVerifiedEmail,
            settings.RequireVerifiedMobile);
    }
    public async Task<int> GetCodeLengthAsync(CancellationToken cancellationToken = default)
    {
        var settings = await this.settings
            .GetAsync<RegistrationConfirmationSettings>(cancellationToken)
            .ConfigureAwait(false);

        return settings.CodeLength;
    }
    public async Task<MemberProfileModel> GetAsync(
        AppUser user,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        var logins = await this.userManager.GetLoginsAsync(user).ConfigureAwait(false);
        var hasPassword = await this.userManager.HasPasswordAsync(user).ConfigureAwait(false);
        var states = await this.providerStates
            .GetStatesAsync(cancellationToken)
            .ConfigureAwait(false);
        var policy = await GetCompletionPolicyAsync(cancellationToken).ConfigureAwait(false);
        // The fourth argument is true when the user has a password or more than one login. This is
        // the same condition RemoveLoginAsync checks before unlinking. The display name falls back
        // to the raw scheme when the catalog has no descriptor for it.
        var accounts = logins.Select(login => new ConnectedAccount(
            login.LoginProvider,
            this.providerCatalog.Find(login.LoginProvider)?.DisplayName ?? login.LoginProvider,
            login.ProviderKey,
            hasPassword || logins.Count > 1)).ToList();
        var connectedSchemes = accounts.Select(account => account.Scheme).ToHashSet(StringComparer.Ordinal);
        // Offers only usable providers that are not already linked, comparing schemes ordinally.
        // Example: the user has scheme A linked, and states A and B are usable while C is not;
        // only B is offered.
        var available = states
            .Where(state => state.IsUsable && !connectedSchemes.Contains(state.Descriptor.Scheme))
            .Select(state => new AvailableConnection(state.Descriptor))
            .ToList();

        // The avatar URL is looked up again on every read, so it is null when no media provider
        // exists or the stored media id no longer resolves.
        return new MemberProfileModel
        {
            FirstName = user.FirstName ?? string.Empty,
            LastName = user.LastName ?? string.Empty,
            DisplayName = user.DisplayName,
            MobileNumber = user.PhoneNumber,
            Email = user.Email,
            NationalCode = user.NationalCode,
            AvatarMediaId = user.AvatarMediaId,
            AvatarUrl = await ResolveAvatarUrlAsync(user.AvatarMediaId, cancellationToken).ConfigureAwait(false),
            UserName = user.UserName ?? string.Empty,
            RegistrationSource = this.registrationSources.Resolve(user.RegistrationSource),
            CreatedOnUtc = user.CreatedOnUtc,
            ProfileCompletedOnUtc = user.ProfileCompletedOnUtc,
            EmailConfirmed = user.EmailConfirmed,
            PhoneNumberConfirmed = user.PhoneNumberConfirmed,
            HasPassword = hasPassword,
            ConnectedAccounts = accounts,
            AvailableConnections = available,
            CompletionPercent = MemberProfileCompletion.Percent(user, policy),
            MissingFields = MemberProfileCompletion.Evaluate(user, policy),
            RequireVerifiedEmail = policy.RequireVerifiedEmail,
            RequireVerifiedMobile = policy.RequireVerifiedMobile
        };
    }

    /// <summary>
    /// The mobile availability check runs before any property of the user is assigned. A rejected
    /// number therefore leaves the passed user object unchanged.
    /// </summary>
    public async Task<Result> SaveAsync(
        AppUser user,
        MemberProfileModel input,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(input);
        // Trim turns a blank number into null, so clearing the mobile number skips the
        // availability check entirely.
        var mobile = Trim(input.MobileNumber);
        if (mobile is not null
            && !await IsMobileAvailableAsync(user.Id, mobile, cancellationToken).ConfigureAwait(false))
        {
            return Result.Failure(new Error("profile.mobile_taken", ContactUnavailableMessage));
        }

        // An avatar id that the media provider cannot find is stored as null, which clears the
        // avatar rather than failing the save.
        var avatarMediaId = await ResolveAvatarMediaIdAsync(input.AvatarMediaId, cancellationToken)
            .ConfigureAwait(false);

        var email = Trim(input.Email);
        var emailChanged = !string.Equals(email, user.Email, StringComparison.OrdinalIgnoreCase);
        var phoneChanged = !string.Equals(mobile, user.PhoneNumber, StringComparison.Ordinal);

        user.FirstName = Trim(input.FirstName);
        user.LastName = Trim(input.LastName);
        // When no display name is given, it is built from the already trimmed first and last
        // names. First "Sara" with no last name gives "Sara", and neither name gives null.
        user.DisplayName = Trim(input.DisplayName) ?? Join(user.FirstName, user.LastName);
        user.NationalCode = IranianIdentifiers.NormalizeNationalCode(input.NationalCode);
        user.PhoneNumber = mobile;
        user.Email = email;
        user.AvatarMediaId = avatarMediaId;
        if (emailChanged)
        {
            user.EmailConfirmed = false;
        }

        if (phoneChanged)
        {
            user.PhoneNumberConfirmed = false;
        }

        // Completion is evaluated after the confirmation flags are reset, so the evaluation sees
        // the values about to be saved.
        var policy = await GetCompletionPolicyAsync(cancellationToken).ConfigureAwait(false);
        // An existing completion timestamp is kept rather than refreshed. It is set to now only on
        // the first complete save, and it is cleared whenever any field is reported missing.
        user.ProfileCompletedOnUtc = MemberProfileCompletion.Evaluate(user, policy).Count == 0
            ? user.ProfileCompletedOnUtc ?? DateTimeOffset.UtcNow
            : null;
        var result = await this.userManager.UpdateAsync(user).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return Result.Failure(new Error("profile.update_failed", ContactUnavailableMessage));
        }

        // The activity is logged only after UpdateAsync succeeds, so a failed save leaves no log
        // entry.
        await this.activityLogger.LogAsync(
            "user.profile.updated",
            "User",
            user.Id.ToString()).ConfigureAwait(false);

        return Result.Success();
    }

    public async Task<Result> RemoveLoginAsync(
        AppUser user,
        string scheme,
        string providerKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        cancellationToken.ThrowIfCancellationRequested();
        var logins = await this.userManager.GetLoginsAsync(user).ConfigureAwait(false);
        // Both the scheme and the provider key must match ordinally. A login with the right scheme
        // but a different key returns login_not_found.
        var target = logins.FirstOrDefault(login =>
            string.Equals(login.LoginProvider, scheme, StringComparison.Ordinal)
            && string.Equals(login.ProviderKey, providerKey, StringComparison.Ordinal));
        if (target is null)
        {
            return Result.Failure(new Error("profile.login_not_found", "این روش ورود به حساب شما متصل نیست."));
        }

        var hasPassword = await this.userManager.HasPasswordAsync(user).ConfigureAwait(false);
        // Refuses to unlink when the account has no password and this is its only login. Example:
        // no password with one login fails, while no password with two logins proceeds.
        if (!hasPassword && logins.Count <= 1)
        {
            return Result.Failure(new Error(
                "profile.last_login",
                "این تنها روش ورود شماست. ابتدا یک گذرواژه تعیین کنید و سپس آن را جدا کنید."));
        }

        var result = await this.userManager.RemoveLoginAsync(
                user,
                target.LoginProvider,
                target.ProviderKey)
            .ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return Result.Failure(new Error(
                "profile.login_remove_failed",
                string.Join("; ", result.Errors.Select(error => error.Description))));
        }

        // The security stamp is refreshed after removal so that Identity's stamp validation
        // rejects sign-in cookies issued before the change.
        await this.userManager.UpdateSecurityStampAsync(user).ConfigureAwait(false);
        await this.activityLogger.LogAsync(
            "user.external_login.removed",
            "User",
            user.Id.ToString(),
            $"provider={target.LoginProvider}").ConfigureAwait(false);
        return Result.Success();
    }

    public async Task<Result> SetPasswordAsync(AppUser user, string password, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(user);
        cancellationToken.ThrowIfCancellationRequested();
        // Only adds a first password. An account that already has one is rejected here instead of
        // being passed to AddPasswordAsync.
        if (await this.userManager.HasPasswordAsync(user).ConfigureAwait(false))
        {
            return Result.Failure(new Error(
                "profile.password_exists",
                "این حساب گذرواژه دارد؛ برای تغییر آن از بازیابی گذرواژه استفاده کنید."));
        }

        // Identity's password validators run inside AddPasswordAsync, and their error descriptions
        // are joined with "; " into a single message.
        var result = await this.userManager.AddPasswordAsync(user, password).ConfigureAwait(false);
        if (!result.Succeeded)
        {
            return Result.Failure(new Error(
                "profile.password_failed",
                string.Join("; ", result.Errors.Select(error => error.Description))));
        }

        await this.activityLogger.LogAsync("user.password.set", "User", user.Id.ToString()).ConfigureAwait(false);
        return Result.Success();
    }

    private async Task<bool> IsMobileAvailableAsync(Guid userId, string mobile, CancellationToken cancellationToken)
    {
        // Uses exact string equality against every other user, excluding the current user so that
        // re-saving one's own number passes. AsNoTracking keeps this read out of the change
        // tracker.
        var exists = await this.userManager.Users
            .AsNoTracking()
            .AnyAsync(other => other.Id != userId && other.PhoneNumber == mobile, cancellationToken)
            .ConfigureAwait(false);
        return !exists;
    }

    private async Task<Guid?> ResolveAvatarMediaIdAsync(Guid? mediaId, CancellationToken cancellationToken)
    {
        // With no id or no provider, the avatar is cleared rather than kept.
        if (mediaId is not { } id || this._mediaProvider is null)
        {
            return null;
        }

        var media = await this._mediaProvider.FindAsync(id, cancellationToken).ConfigureAwait(false);
        // Returns the input id unchanged only when the provider finds the media item.
        return media is null ? null : id;
    }

    private async Task<string?> ResolveAvatarUrlAsync(Guid? mediaId, CancellationToken cancellationToken)
    {
        if (mediaId is not { } id || this._mediaProvider is null)
        {
            return null;
        }

        var media = await this._mediaProvider.FindAsync(id, cancellationToken).ConfigureAwait(false);
        return media?.Url;
    }

    /// <summary>
    /// Whitespace-only or null input becomes null; otherwise outer whitespace is removed, so "
    /// Sara " gives "Sara".
    /// </summary>
    private static string? Trim(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    private static string? Join(string? first, string? last)
    {
        // The interpolation renders null names as empty strings, and the outer Trim removes the
        // separator space when either name is missing.
        var value = $"{first} {last}".Trim();
        return value.Length == 0 ? null : value;
    }
}
