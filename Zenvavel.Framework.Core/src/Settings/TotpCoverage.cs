namespace Zenvavel.Framework.Core.Settings;

/// <summary>How many active users have an authenticator app enabled.</summary>
public sealed record TotpCoverage(int ActiveUsers, int EnrolledUsers);
