namespace Zenvavel.Platform.Features.Identity;

/// <summary>How a site applies time-based codes to its account holders.</summary>
public enum TwoFactorPolicyMode
{
    /// <summary>Nobody is asked and nobody is forced.</summary>
    Disabled = 0,

    /// <summary>An account holder may enroll; nobody is pushed.</summary>
    Optional = 1,

    /// <summary>Every account holder must enroll before a page renders.</summary>
    Required = 2,
}
