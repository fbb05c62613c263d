using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>Records the outcome of a successful login ceremony.</summary>
public interface ILoginSuccessRecorder
{
    /// <summary>
    /// Records status, failure evidence and latest-login provenance.
    /// </summary>
    /// <param name="user">The account that successfully signed in.</param>
    /// <param name="channel">The channel the sign-in came through.</param>
    /// <param name="rememberMe">Whether the user asked to stay signed in.</param>
    System.Threading.Tasks.Task RecordAsync(AppUser user, string channel, bool rememberMe,
        System.Threading.CancellationToken cancellationToken = default);
}
