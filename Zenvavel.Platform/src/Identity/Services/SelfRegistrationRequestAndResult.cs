/*
 * These records hold the input and the answer of a self-registration. The request carries the
 * person's fields, the caller's IP and an optional idempotency key. The result carries an outcome,
 * an optional user and confirmation, and error messages.
 */
using Zenvavel.Platform.Features.Identity.Domain;

namespace Zenvavel.Platform.Features.Identity.Services;

public sealed record SelfRegistrationResult
{
    public required SelfRegistrationOutcome Outcome { get; init; }
    public AppUser? User { get; init; }
    public RegistrationConfirmationState? Confirmation { get; init; }
    /// <summary>
    /// Defaults to empty, so callers can enumerate it without a null check.
    /// </summary>
    public IReadOnlyList<string> Errors { get; init; } = [];
}

public sealed record SelfRegistrationRequest
{
    public required string FirstName { get; init; }
    public required string LastName { get; init; }
    public required string MobileNumber { get; init; }
    public string? NationalCode { get; init; }
    public string? Email { get; init; }
    public required string Password { get; init; }
    public string? IpAddress { get; init; }
    public string? IdempotencyKey { get; init; }
}
