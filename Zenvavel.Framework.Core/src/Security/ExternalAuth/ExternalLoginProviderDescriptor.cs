namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>An external sign-in identity (e.g. Google) and how its button and settings page look.</summary>
public sealed class ExternalLoginProviderDescriptor
{
    /// <summary>The authentication scheme name; compared ordinally.</summary>
    public required string Scheme { get; init; }

    public required string DisplayName { get; init; }

    /// <summary>The registration source key accounts created through it carry.</summary>
    public required string RegistrationSource { get; init; }

    public string? ButtonText { get; init; }

    public string? MarkText { get; init; }

    public string? ButtonCssClass { get; init; }

    public string? MarkCssClass { get; init; }

    /// <summary>The callback path registered with the provider, e.g. <c>/signin-google</c>.</summary>
    public string? CallbackPath { get; init; }

    /// <summary>Where administrators create the provider's credentials.</summary>
    public string? ConsoleUrl { get; init; }

    /// <summary>Origins the sign-in form posts to; they are allowed in the form-action policy.</summary>
    public IReadOnlyList<string> AuthorizationOrigins { get; init; } = [];

    public int Order { get; init; }
}
