namespace Zenvavel.Platform.Features.SiteTransfer.Services;

/// <summary>
/// Cross-origin transfer endpoints.
/// </summary>
public static class TransferRoutes
{
    /// <summary>The no-authentication announcement endpoint.</summary>
    public const string Hello = Base + "/hello";

    /// <summary>Receives one archive chunk. Authenticated.</summary>
    public const string Chunk = Base + "/chunk";

    /// <summary>Finalizes the staged transfer. Authenticated.</summary>
    public const string Commit = Base + "/commit";

    /// <summary>API route prefix for receive-side endpoints.</summary>
    public const string Base = "/api/site-transfer";
}
