namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>Names of the channels a sign-in comes through, as recorded with the session and the login.</summary>
public static class LoginChannels
{
    /// <summary>The channel of a sign-in through an external provider, e.g. <c>external:Google</c>.</summary>
    public static string External(string loginProvider)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(loginProvider);
        return "external:" + loginProvider;
    }
}
