namespace Zenvavel.Framework.Core.Settings;

/// <summary>Which contact points a member profile must have verified to count as complete.</summary>
public sealed record ProfileCompletionPolicy(bool RequireVerifiedEmail, bool RequireVerifiedMobile);
