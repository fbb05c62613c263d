namespace Zenvavel.Framework.Core.Settings;

/// <summary>A pending authenticator-app enrolment: the secret to show, its <c>otpauth://</c> URI and when it lapses.</summary>
public sealed record TotpEnrollment(string SecretBase32, string EnrollmentUri, DateTimeOffset ExpiresOnUtc);
