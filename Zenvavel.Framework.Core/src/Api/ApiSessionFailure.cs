namespace Zenvavel.Framework.Core.Api;

/// <summary>Why an API session could not be issued or refreshed.</summary>
public enum ApiSessionFailure
{
    InvalidToken,
    TokenReused,
    SessionExpired,
    DeviceMismatch,
    UserNotFound
}
