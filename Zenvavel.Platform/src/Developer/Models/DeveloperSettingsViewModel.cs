using Zenvavel.Framework.Web.Modules;
using Zenvavel.Platform.Features.Developer.Domain;

namespace Zenvavel.Platform.Features.Developer.Models;

/// <summary>The Developer (Extensions) admin page.</summary>
public sealed class DeveloperSettingsViewModel
{
    /// <summary>The site's origin.</summary>
    public required string SiteOrigin { get; init; }

    /// <summary>Issued tokens, newest first, including revoked ones.</summary>
    public IReadOnlyList<DeveloperToken> Tokens { get; init; } = [];

    /// <summary>The trusted signing keys.</summary>
    public IReadOnlyList<DeveloperSigningKey> Keys { get; init; } = [];

    /// <summary>Recent deployments, newest first.</summary>
    public IReadOnlyList<DeveloperDeployment> Deployments { get; init; } = [];

    /// <summary>
    /// The plaintext of a token issued on the previous postback, shown exactly once. It is never read
    /// back from storage: the database holds only its hash.
    /// </summary>
    public string? IssuedSecret { get; init; }
}
