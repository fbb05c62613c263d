using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Admin;
using Zenvavel.Framework.Core.Auditing;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Messaging;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Validation;
using Zenvavel.Framework.Infrastructure.Messaging;
using Zenvavel.Platform.Features.Identity.Domain;
using System.Text.Encodings.Web;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Creates a member account from a self-registration request, issues the
/// confirmation the site's settings call for, and assigns a default role.
/// <para>
/// It is the one place that decides what a self-registration must answer
/// with, so the portal form and the API endpoint cannot drift apart: the
/// same rules decide which identifier is required, when a new account may
/// be created at all, and what the response says about an existing one.
/// </para>
/// <para>
/// No entry point talks to <see cref="UserManager{AppUser}"/> or to the
/// confirmation service for self-registration. "No account was created"
/// has to mean one thing everywhere, including in the audit trail and in
/// whether verification was sent, and having two codings of that decision
/// is how the two ends come to disagree.
/// </para>
/// </summary>
public sealed class SelfRegistrationService
{
    // The user is shown validation failures verbatim, and Identity's own
    // descriptions are heterogeneous English, phrased per-validator. The
    // code is a stable identifier in all of them, so the message is
    // chosen here instead.
    private const string GenericFailureMessage = "انجام درخواست ممکن نشد. اطلاعات را بررسی و دوباره تلاش کنید.";

    private readonly UserManager<AppUser> _userManager;
    private readonly MemberRoleService _memberRoles;
    private readonly RegistrationConfirmationService _confirmations;
    private readonly ISettingsService _settings;
    private readonly IRegistrationConfirmationChannelCatalog _channels;
    private readonly IPasswordHasher<AppUser> _passwordHasher;
    private readonly IJobService _jobs;
    private readonly IAdminBrandingProvider _branding;
    private readonly IActivityLogger _activityLogger;
    private readonly HybridCache _cache;
    private readonly IClock _clock;
    private readonly ILogger<SelfRegistrationService> _logger;

    /// <summary>How long one account is allowed to draw notice e-mails.</summary>
    private static readonly HybridCacheEntryOptions NoticeThrottle = new()
    {
        Expiration = TimeSpan.FromHours(1),
        LocalCacheExpiration = TimeSpan.FromHours(1),
    };

    public SelfRegistrationService(
        UserManager<AppUser> userManager,
        MemberRoleService memberRoles,
        RegistrationConfirmationService confirmations,
        ISettingsService settings,
        IRegistrationConfirmationChannelCatalog channels,
        IPasswordHasher<AppUser> passwordHasher,
        IJobService jobs,
        IAdminBrandingProvider branding,
        IActivityLogger activityLogger,
        HybridCache cache,
        IClock clock,
        ILogger<SelfRegistrationService> logger)
    {
        _userManager = userManager;
        _memberRoles = memberRoles;
        _confirmations = confirmations;
        _settings = settings;
        _channels = channels;
        _passwordHasher = passwordHasher;
        _jobs = jobs;
        _branding = branding;
        _activityLogger = activityLogger;
        _cache = cache;
        _clock = clock;
        _logger = logger;
    }

    public async Task<SelfRegistrationResult> RegisterAsync(
        SelfRegistrationRequest request,
        RegistrationConfirmationService.ConfirmationUrlBuilder buildUrl,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Read once and passed down, so every step of this request follows the same settings even
        // if they change mid-request.
        var options = await _settings
            .GetAsync<RegistrationConfirmationSettings>(cancellationToken)
            .ConfigureAwait(false);

        // A whitespace-only address counts as absent, both for the e-mail rule and for the lookup
        // by address.
        var email = string.IsNullOrWhiteSpace(request.Email) ? null : request.Email.Trim();
        // MobileNumber has no blank fallback as Email does, so it must not be null.
        var mobile = request.MobileNumber.Trim();
        // A blank or whitespace key becomes null, so no resume lookup happens. Longer keys are cut
        // to 128 characters, so a 200-character key is matched by its first 128.
        var idempotencyKey = Truncate(request.IdempotencyKey, 128);

        // A retry of the attempt that created the account must be
        // recognised. Otherwise it is answered as a duplicate of itself,
        // the account stays without the role its first attempt was
        // assigned, and - the case that matters - it is treated as some
        // other person's contact and the owner of that contact is told
        // someone tried it again. A retry carries the same mobile number
        // and password as the attempt that created the account, so the
        // account is only resumed when both still match it.
        if (idempotencyKey is not null)
        {
            // Runs before the e-mail rule and the duplicate lookup. A retry of a created account
            // would otherwise find that account by its own mobile number and go down the duplicate
            // path.
            var resumed = await _userManager.Users
                .FirstOrDefaultAsync(
                    user => user.RegistrationIdempotencyKey == idempotencyKey,
                    cancellationToken)
                .ConfigureAwait(false);

            if (resumed is not null)
            {
                // A hash that verifies but needs rehashing still counts as a match. Only a failed
                // verification sends the attempt down the ordinary path.
                if (IsSameRegistration(resumed, mobile, request.Password))
                {
                    return await ResumeCreatedRegistrationAsync(
                            resumed, options, buildUrl, request.IpAddress, cancellationToken)
                        .ConfigureAwait(false);
                }

                // The key belongs to another attempt; this one goes through
                // the ordinary rules without it.
                idempotencyKey = null;
            }
        }

        // These are the registration rules, not form decoration. A
        // mobile-verification site must be able to require an e-mail
        // address, which is the only way to tell a person that an
        // account already exists there; accepting either identifier lets
        // anyone notify any address by trying to register with it.
        if (IsEmailRequired(options) && email is null)
        {
            // Returned before any lookup, so a missing address never reaches duplicate handling or
            // the owner notice.
            return Failed("برای تکمیل ثبت‌نام، وارد کردن ایمیل الزامی است.");
        }

        // A match on either identifier is a duplicate, even when the other identifier is new.
        var existing = await FindExistingAsync(mobile, email, cancellationToken).ConfigureAwait(false);
        if (existing is not null)
        {
            return await HandleDuplicateAsync(
                    existing, options, request, mobile, email, cancellationToken)
                .ConfigureAwait(false);
        }

        // A new account is built field by field rather than through a
        // request with setters. This is the self-service path: nothing
        // here may carry values an administrator rather than the person
        // can set, so no request object is bound to the model and the
        // fields written below are the complete list.
        var user = new AppUser
        {
            UserName = mobile,
            PhoneNumber = mobile,
            FirstName = request.FirstName.Trim(),
            LastName = request.LastName.Trim(),
            DisplayName = $"{request.FirstName.Trim()} {request.LastName.Trim()}".Trim(),
            NationalCode = IranianIdentifiers.NormalizeNationalCode(request.NationalCode),
            Email = email,
            EmailConfirmed = false,
            PhoneNumberConfirmed = false,
            IsActive = true,
            RegistrationSource = "local",
            RegistrationIdempotencyKey = idempotencyKey,

            // With confirmation turned off there is nothing to confirm, so
            // the account counts as confirmed from the moment it exists.
            RegistrationConfirmedOnUtc = options.IsEnabled ? null : _clock.UtcNow,
        };

        var created = await _userManager.CreateAsync(user, request.Password).ConfigureAwait(false);

        if (!created.Succeeded)
        {
            // A lost race against a parallel duplicate is a duplicate,
            // not a validation problem for someone whose attempt was
            // otherwise valid.
            if (created.Errors.Any(error => IsDuplicateCode(error.Code)))
            {
                // Looked up again with the same details. If the colliding account still cannot be
                // found, the caller gets the generic message rather than Identity's duplicate
                // description.
                var raced = await FindExistingAsync(mobile, email, cancellationToken).ConfigureAwait(false);
                return raced is null
                    ? Failed(GenericFailureMessage)
                    : await HandleDuplicateAsync(raced, options, request, mobile, email, cancellationToken)
                        .ConfigureAwait(false);
            }

            // Each Identity error is mapped by code. Codes without a translation all become the
            // generic message, so that message can appear more than once.
            return new SelfRegistrationResult
            {
                Outcome = SelfRegistrationOutcome.Failed,
                Errors = [.. created.Errors.Select(error => LocalizeIdentityError(error.Code))],
            };
        }

        // The base role grants nothing until role-to-permission links exist;
        // assigning it up front means adding them later reaches these
        // accounts without a data change. A settings read that cannot
        // complete must fail the registration after the account has been
        // created, so the retry finds that account under its
        // idempotency key instead of meeting the duplicate path.
        var external = await _settings
            .GetAsync<ExternalAuthSettings>(cancellationToken)
            .ConfigureAwait(false);

        // The resume path calls this again on an account that may already hold the role.
        await _memberRoles
            .AssignDefaultRoleAsync(user, external.NewMemberRoleName, cancellationToken)
            .ConfigureAwait(false);

        // CancellationToken.None: the account already exists, so the audit row is written even if
        // the request is cancelled from here on.
        await _activityLogger.LogAsync("user.registered", "User", user.Id.ToString(), "source=local", CancellationToken.None)
            .ConfigureAwait(false);

        return await FinishCreatedRegistrationAsync(user, options, buildUrl, request.IpAddress, null, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<SelfRegistrationResult> ResumeCreatedRegistrationAsync(
        AppUser user,
        RegistrationConfirmationSettings options,
        RegistrationConfirmationService.ConfirmationUrlBuilder buildUrl,
        string? ipAddress,
        CancellationToken cancellationToken)
    {
        // The account was written by an earlier attempt, but the work that
        // followed it may have failed. The role is assigned again, and the
        // original attempt's latest confirmation is reused rather than a
        // new one issued. This path therefore sends nothing again and
        // writes no duplicate audit row.
        var external = await _settings
            .GetAsync<ExternalAuthSettings>(cancellationToken)
            .ConfigureAwait(false);

        await _memberRoles
            .AssignDefaultRoleAsync(user, external.NewMemberRoleName, cancellationToken)
            .ConfigureAwait(false);

        // When the earlier attempt left no confirmation to find, the null makes the finishing step
        // issue a fresh one.
        var existingConfirmation = options.IsEnabled
            ? await _confirmations
                .FindLatestForUserAsync(user.Id, cancellationToken)
                .ConfigureAwait(false)
            : null;

        return await FinishCreatedRegistrationAsync(
                user, options, buildUrl, ipAddress, existingConfirmation, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<SelfRegistrationResult> FinishCreatedRegistrationAsync(
        AppUser user,
        RegistrationConfirmationSettings options,
        RegistrationConfirmationService.ConfirmationUrlBuilder buildUrl,
        string? ipAddress,
        RegistrationConfirmationState? existingConfirmation,
        CancellationToken cancellationToken)
    {
        // An account created while confirmation was off already carries a confirmed time. It is
        // answered as Created even on a later resume after confirmation has been turned on.
        if (!options.IsEnabled || user.RegistrationConfirmedOnUtc is not null)
        {
            return new SelfRegistrationResult
            {
                Outcome = SelfRegistrationOutcome.Created,
                User = user,
            };
        }

        var issued = existingConfirmation is null
            ? await _confirmations.IssueAsync(user, buildUrl, ipAddress, cancellationToken).ConfigureAwait(false)
            : Result.Success(existingConfirmation);
        // With sign-in blocked, the user is withheld even though no confirmation reached them.
        if (issued.IsFailure)
        {
            // The account exists either way; the caller is told the same
            // outcome it would have had, only without a confirmation.
            _logger.LogWarning(
                "The confirmation for a new registration could not be sent: {Error}",
                issued.Error.Message);

            return new SelfRegistrationResult
            {
                Outcome = options.BlocksSignIn
                    ? SelfRegistrationOutcome.AwaitingConfirmation
                    : SelfRegistrationOutcome.Created,
                User = options.BlocksSignIn ? null : user,
            };
        }

        return new SelfRegistrationResult
        {
            Outcome = options.BlocksSignIn
                ? SelfRegistrationOutcome.AwaitingConfirmation
                : SelfRegistrationOutcome.Created,
            User = options.BlocksSignIn ? null : user,
            Confirmation = issued.Value,
        };
    }

    /// <summary>
    /// Whether e-mail is a rule rather than an option.
    /// </summary>
    /// <remarks>
    /// Public so that a client can reproduce the rules the service enforces.
    /// A site that requires an e-mail address has to tell an anonymous
    /// caller so up front: otherwise the first answer it gets back is an
    /// error, and an error leaves nothing on screen - the field stays blank
    /// although the caller was told, until that moment, that submitting it
    /// was enough.
    /// </remarks>
    public async Task<bool> IsEmailRequiredAsync(CancellationToken cancellationToken = default)
    {
        var options = await _settings
            .GetAsync<RegistrationConfirmationSettings>(cancellationToken)
            .ConfigureAwait(false);

        return IsEmailRequired(options);
    }

    private bool IsEmailRequired(RegistrationConfirmationSettings options)
    {
        // E-mail is required when the setting says so, or when the active confirmation channel
        // contacts people by e-mail.
        return options.RequireEmailAtRegistration
            || RequiredContact(options) == RegistrationContactChannel.Email;
    }

    private RegistrationContactChannel? RequiredContact(RegistrationConfirmationSettings options)
    {
        if (!options.IsEnabled)
        {
            return null;
        }

        // An unknown channel name yields null, and then only the explicit setting can make e-mail
        // required.
        return _channels.Find(options.Channel)?.Contact;
    }

    private async Task<AppUser?> FindExistingAsync(
        string mobile,
        string? email,
        CancellationToken cancellationToken)
    {
        // UserName is set to the mobile number exactly as typed, so the typed form is tried first.
        var byMobile = await _userManager.FindByNameAsync(mobile).ConfigureAwait(false);
        if (byMobile is not null)
        {
            return byMobile;
        }

        // When the number cannot be normalised, only the exact-name match above and the e-mail
        // lookup apply.
        if (SmsPhoneNumbers.TryNormalize(mobile, out var number))
        {
            // A number is stored the way it was entered, so an account
            // may carry it in either of the two normalised forms, and
            // looking only for the one the requester typed would treat a
            // completely ordinary "I already have this number" attempt
            // as a new registration.
            var international = number.International;
            var national = number.National;

            var byStoredForm = await _userManager.Users
                .FirstOrDefaultAsync(
                    candidate => candidate.PhoneNumber == international
                        || candidate.PhoneNumber == national,
                    cancellationToken)
                .ConfigureAwait(false);
            if (byStoredForm is not null)
            {
                return byStoredForm;
            }
        }

        // Checked last. When the mobile number and the address belong to different accounts, the
        // mobile owner is the one returned.
        return email is null
            ? null
            : await _userManager.FindByEmailAsync(email).ConfigureAwait(false);
    }

    /// <summary>
    /// Answers a registration whose mobile number or e-mail address already
    /// belongs to an account.
    /// </summary>
    private async Task<SelfRegistrationResult> HandleDuplicateAsync(
        AppUser existing,
        RegistrationConfirmationSettings options,
        SelfRegistrationRequest request,
        string mobile,
        string? email,
        CancellationToken cancellationToken)
    {
        // Hashing the password keeps a duplicate as slow as a real registration.
        _passwordHasher.HashPassword(existing, request.Password);
        // Written whatever the masking and notification settings are, and with
        // CancellationToken.None for the same reason as the registration row.
        await _activityLogger.LogAsync(
                "user.registration.duplicate",
                "User",
                existing.Id.ToString(),
                null,
                CancellationToken.None)
            .ConfigureAwait(false);

        // Independent of masking, so the owner can be told even when the caller only gets the
        // generic failure.
        if (options.NotifyExistingAccountOnDuplicate)
        {
            await NotifyExistingOwnerAsync(existing, cancellationToken).ConfigureAwait(false);
        }

        // A masked answer can only pass for the real one when a real registration also withholds
        // the user, which happens only when confirmation blocks sign-in. Otherwise a masked
        // response would differ from a genuine success.
        if (!options.MaskExistingAccounts || !options.BlocksSignIn)
        {
            // Without masking the caller gets the same generic failure as
            // any other rejected attempt, so it says nothing about whose
            // details were used.
            return Failed(GenericFailureMessage);
        }

        // For an e-mail channel the decoy goes to the submitted address. Otherwise it goes to the
        // international form of the number, or to the number as typed when it cannot be
        // normalised.
        var contact = RequiredContact(options) == RegistrationContactChannel.Email
            ? email ?? string.Empty
            : SmsPhoneNumbers.TryNormalize(mobile, out var number) ? number.International : mobile;

        // A real code, issued to no one. "Check your inbox" is then true
        // whether or not the account exists, and the site cannot be told
        // apart by how it behaves.
        var decoy = await _confirmations
            .IssueDecoyAsync(contact, request.IpAddress, null, cancellationToken)
            .ConfigureAwait(false);

        // A masked result never carries a user.
        return new SelfRegistrationResult
        {
            Outcome = SelfRegistrationOutcome.Masked,

            // Null when no decoy could be issued.
            Confirmation = decoy.IsSuccess ? decoy.Value : null,
        };
    }

    private async Task NotifyExistingOwnerAsync(AppUser existing, CancellationToken cancellationToken)
    {
        // This is an ordinary notification - it looks and sounds exactly
        // like every other message the site sends to this person, because
        // anything unusual about it tells whoever triggers it that it is
        // a signal.
        //
        // One per account an hour, so the account owner gets a reasonable
        // amount of mail rather than one per retry. The limit is in the
        // cache because it spans requests.
        if (string.IsNullOrWhiteSpace(existing.Email))
        {
            // No address means nothing is sent and no throttle entry is written, so a later
            // address gets a notice at once.
            return;
        }

        // The flag starts true and only the factory clears it. The factory runs only when no entry
        // exists for this account, and HybridCache runs one factory for concurrent callers on the
        // same key, so at most one request an hour sees false and queues mail.
        var alreadyWarned = true;
        await _cache.GetOrCreateAsync(
            $"registration-duplicate-notice:{existing.Id}",
            _ =>
            {
                alreadyWarned = false;
                return ValueTask.FromResult(true);
            },
            NoticeThrottle,
            null,
            cancellationToken).ConfigureAwait(false);

        if (alreadyWarned)
        {
            return;
        }

        try
        {
            var branding = await _branding.GetAsync(cancellationToken).ConfigureAwait(false);
            var name = branding.SiteName;
            // The site name is HTML-encoded for the body only. The subject is not HTML and takes
            // the name as it is.
            var heading = HtmlEncoder.Default.Encode(name);
            _jobs.Enqueue<SendEmailJob, SendEmailJobArgs>(SendEmailJobArgs.From(new EmailMessage(
                To: [existing.Email],
                Subject: $"تلاش برای ثبت‌نام با مشخصات شما در {name}",
                HtmlBody: $"<div dir=\"rtl\"><p>کسی تلاش کرده است با مشخصات شما در {heading} حساب جدیدی بسازد.</p>"
                    + "<p>حساب شما از قبل وجود دارد و تغییری نکرده است. اگر خودتان بوده‌اید، به‌جای ثبت‌نام وارد شوید یا گذرواژه‌تان را بازیابی کنید.</p>"
                    + "<p>اگر شما نبوده‌اید، کاری لازم نیست؛ این پیام فقط برای اطلاع شماست.</p></div>")));
        }
        catch (OperationCanceledException)
        {
            // Cancellation still propagates. Only other failures are logged and swallowed.
            throw;
        }
        catch (Exception exception)
        {
            // The caller is an anonymous request; its outcome cannot depend on
            // whether mail infrastructure is available.
            _logger.LogWarning(exception, "The duplicate-registration notice could not be queued.");
        }
    }

    private bool IsSameRegistration(AppUser user, string mobile, string password)
    {
        // An account with no password hash never matches, so it cannot be resumed by key.
        return string.Equals(user.UserName, mobile, StringComparison.Ordinal)
            && user.PasswordHash is not null
            && _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, password)
                != PasswordVerificationResult.Failed;
    }

    private static SelfRegistrationResult Failed(params string[] errors)
    {
        return new SelfRegistrationResult
        {
            Outcome = SelfRegistrationOutcome.Failed,
            Errors = errors,
        };
    }

    private static bool IsDuplicateCode(string code)
    {
        // Only these two codes are treated as a lost race. Every other failure is reported as
        // validation.
        return code is "DuplicateUserName" or "DuplicateEmail";
    }

    private static string? Truncate(string? value, int max)
    {
        var trimmed = value?.Trim();
        // Trims first, then cuts. "  abc  " with max 2 gives "ab", and "   " gives null.
        return string.IsNullOrEmpty(trimmed) ? null : trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    private static string LocalizeIdentityError(string code)
    {
        // Any code not listed, including the duplicate codes, gets the generic message.
        return code switch
        {
            "PasswordTooShort" => "گذرواژه از حداقل طول مجاز کوتاه‌تر است.",
            "PasswordRequiresDigit" => "گذرواژه باید حداقل یک عدد داشته باشد.",
            "PasswordRequiresLower" => "گذرواژه باید حداقل یک حرف کوچک انگلیسی داشته باشد.",
            "PasswordRequiresUpper" => "گذرواژه باید حداقل یک حرف بزرگ انگلیسی داشته باشد.",
            "PasswordRequiresNonAlphanumeric" => "گذرواژه باید حداقل یک نماد داشته باشد.",
            "InvalidUserName" => "شماره موبایل واردشده برای نام کاربری معتبر نیست.",
            "InvalidEmail" => "ایمیل واردشده معتبر نیست.",
            _ => GenericFailureMessage,
        };
    }
}
