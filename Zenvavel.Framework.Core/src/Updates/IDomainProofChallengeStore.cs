namespace Zenvavel.Framework.Core.Updates;

/// <summary>Single-use challenges the update service fetches to prove this site answers on a host.</summary>
public interface IDomainProofChallengeStore
{
    /// <summary>True once for a live token issued for the host; the token is spent.</summary>
    bool TryConsume(string token, string host);
}
