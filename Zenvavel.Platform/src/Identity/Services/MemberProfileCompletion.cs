using Zenvavel.Framework.Core.Settings;
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Which profile fields a member still lacks. Names and mobile number always count; the e-mail address and
/// each confirmation count only when the policy asks for that contact to be verified.
/// </summary>
public static class MemberProfileCompletion
{
    public static IReadOnlyList<ProfileField> EvaluateFields(AppUser user, ProfileCompletionPolicy policy)
        => Applicable(policy).Where(field => !IsPresent(user, field)).ToList();

    /// <summary>The missing fields by name, as the API and profile pages report them.</summary>
    public static IReadOnlyList<string> Evaluate(AppUser user, ProfileCompletionPolicy policy)
        => EvaluateFields(user, policy).Select(field => field.ToString()).ToList();

    /// <summary>The share of applicable fields present, rounded down: 3 of 4 gives 75.</summary>
    public static int Percent(AppUser user, ProfileCompletionPolicy policy)
    {
        var fields = Applicable(policy);
        return fields.Count(field => IsPresent(user, field)) * 100 / fields.Count;
    }

    private static List<ProfileField> Applicable(ProfileCompletionPolicy policy)
    {
        ArgumentNullException.ThrowIfNull(policy);
        var fields = new List<ProfileField> { ProfileField.FirstName, ProfileField.LastName, ProfileField.MobileNumber };
        if (policy.RequireVerifiedMobile)
        {
            fields.Add(ProfileField.MobileConfirmed);
        }

        if (policy.RequireVerifiedEmail)
        {
            fields.Add(ProfileField.Email);
            fields.Add(ProfileField.EmailConfirmed);
        }

        return fields;
    }

    private static bool IsPresent(AppUser user, ProfileField field)
    {
        ArgumentNullException.ThrowIfNull(user);
        return field switch
        {
            ProfileField.FirstName => !string.IsNullOrWhiteSpace(user.FirstName),
            ProfileField.LastName => !string.IsNullOrWhiteSpace(user.LastName),
            ProfileField.MobileNumber => !string.IsNullOrWhiteSpace(user.PhoneNumber),
            ProfileField.MobileConfirmed => !string.IsNullOrWhiteSpace(user.PhoneNumber) && user.PhoneNumberConfirmed,
            ProfileField.Email => !string.IsNullOrWhiteSpace(user.Email),
            ProfileField.EmailConfirmed => !string.IsNullOrWhiteSpace(user.Email) && user.EmailConfirmed,
            _ => true,
        };
    }
}
