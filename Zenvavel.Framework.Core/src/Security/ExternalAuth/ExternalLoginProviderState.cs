namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>An external sign-in identity with its current configuration.</summary>
public sealed class ExternalLoginProviderState
{
    public required ExternalLoginProviderDescriptor Descriptor { get; init; }

    /// <summary>Credentials are present.</summary>
    public bool IsConfigured { get; init; }

    /// <summary>An administrator switched it on.</summary>
    public bool IsEnabled { get; init; }

    /// <summary>The credentials come from configuration rather than the settings page.</summary>
    public bool IsFromConfiguration { get; init; }

    /// <summary>Visitors can sign in with it: configured and enabled.</summary>
    public bool IsUsable => IsConfigured && IsEnabled;
}
