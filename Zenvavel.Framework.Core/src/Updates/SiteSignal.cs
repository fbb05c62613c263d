namespace Zenvavel.Framework.Core.Updates;

/// <summary>A command the update service sent this site; Payload is raw JSON.</summary>
public sealed record SiteSignal(string Command, string Nonce, DateTime IssuedAtUtc, string? Payload);

/// <summary>A signal whose signature, site, age and nonce checked out, with any lease it carried.</summary>
public sealed record VerifiedSignal(SiteSignal Signal, SignedLease? Lease);
