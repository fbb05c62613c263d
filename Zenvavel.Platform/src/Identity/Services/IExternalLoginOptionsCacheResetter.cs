namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Forces a re-read of one external provider's configuration after a save.
/// </summary>
/// <remarks>
/// The handler caches per name by default, so without this a changed client id
/// or a newly written certificate would not take effect until the process
/// restarted. It is also what keeps a certificate that has just been rejected
/// from staying in service.
/// </remarks>
public interface IExternalLoginOptionsCacheResetter
{
    /// <summary>
    /// The authentication scheme this resets.
    /// </summary>
    string Scheme { get; }

    /// <summary>Discards the cached read so the next challenge builds from current storage.</summary>
    void Reset();
}
