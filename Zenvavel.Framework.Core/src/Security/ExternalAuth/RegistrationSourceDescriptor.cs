namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>How a registration source is shown next to an account.</summary>
public sealed class RegistrationSourceDescriptor
{
    /// <summary>The key stored on the account; see <see cref="RegistrationSources.IsValidKey"/>.</summary>
    public required string Key { get; init; }

    public required string DisplayName { get; init; }

    public string? Icon { get; init; }

    public string? BadgeCssClass { get; init; }

    public int Order { get; init; }
}
