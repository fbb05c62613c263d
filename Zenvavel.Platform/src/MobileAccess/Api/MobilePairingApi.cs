/*
 * Declares the request bodies for mobile pairing and token calls. Validation attributes mark which
 * fields must be sent and cap the length of each string.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.MobileAccess.Api;

public sealed record MobilePairRequest
{
    [Required, StringLength(128)]
    public required string Code { get; init; }
    [Required, StringLength(512)]
    public required string PublicKey { get; init; }
    [Required, StringLength(4096)]
    public required string Proof { get; init; }
    /// <summary>
    /// The remaining fields carry only a length limit, so a pairing request may leave them out.
    /// </summary>
    [StringLength(128)]
    public string DeviceName { get; init; }
    [StringLength(32)]
    public string Platform { get; init; }
    [StringLength(128)]
    public string Model { get; init; }
    [StringLength(32)]
    public string AppVersion { get; init; }
}

public sealed record MobileTokenRequest
{
    [Required, StringLength(4096)]
    public required string Proof { get; init; }
    /// <summary>
    /// Only Proof is required in a token request. The refresh token and app version may be omitted.
    /// </summary>
    [StringLength(256)]
    public string RefreshToken { get; init; }
    [StringLength(32)]
    public string AppVersion { get; init; }
}
