namespace Zenvavel.Platform.Features.Identity.Api;

/// <summary>
/// خروجی <c>GET /api/core/account/me</c> — چهرهٔ کاربر جاری.
/// </summary>
public sealed record AccountProfileModel(
    Guid Id,
    string UserName,
    string FirstName,
    string LastName,
    string DisplayName,
    string Email,
    bool EmailConfirmed,
    string PhoneNumber,
    bool PhoneNumberConfirmed,
    string NationalCode,
    Guid? AvatarMediaId,
    string? AvatarUrl,
    AccountRegistrationSourceModel RegistrationSource,
    DateTimeOffset CreatedOnUtc,
    DateTimeOffset? ProfileCompletedOnUtc,
    int CompletionPercent,
    IReadOnlyList<string> MissingFields,
    bool RequireVerifiedEmail,
    bool RequireVerifiedMobile,
    bool HasPassword,
    IReadOnlyList<AccountSignInMethodModel> ConnectedAccounts,
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Permissions,
    bool MultiFactor,
    bool IsSuperAdmin);
