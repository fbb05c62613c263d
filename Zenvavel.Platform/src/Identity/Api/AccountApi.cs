/*
 * Immutable records for a registration source (key, display name, icon) and a sign-in scheme.
 */
namespace Zenvavel.Platform.Features.Identity.Api;

public sealed record AccountRegistrationSourceModel(string Key, string DisplayName, string Icon);

public sealed record AccountSignInMethodModel(string Scheme, string DisplayName);
