/*
 * Issues and checks short-lived, encrypted sign-in grants with ASP.NET Core Data Protection. Issue
 * serializes a user id together with an expiry five minutes past the clock's current time, and
 * TryValidate reverses this. Each grant is protected under a child purpose built from the workflow
 * instance id, so it unprotects only for that same instance.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Platform.Features.Identity.Workflow;

public sealed class RegistrationSignInGrantProtector
{
    private const string Purpose = "Zenvavel.Identity.Workflow.RegistrationSignInGrant.v1";
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    private readonly IDataProtector _rootProtector;
    private readonly IClock _clock;

    public RegistrationSignInGrantProtector(IDataProtectionProvider dataProtectionProvider, IClock clock)
    {
        ArgumentNullException.ThrowIfNull(dataProtectionProvider);
        ArgumentNullException.ThrowIfNull(clock);
        _rootProtector = dataProtectionProvider.CreateProtector(Purpose);
        _clock = clock;
    }

    public string Issue(Guid workflowInstanceId, Guid userId)
    {
        // Empty ids are refused with an exception rather than producing a grant tied to no
        // instance or user.
        ArgumentOutOfRangeException.ThrowIfEqual(workflowInstanceId, Guid.Empty);
        ArgumentOutOfRangeException.ThrowIfEqual(userId, Guid.Empty);
        var payload = JsonSerializer.Serialize(new GrantPayload(userId, _clock.UtcNow.Add(Lifetime)));
        return ForInstance(workflowInstanceId).Protect(payload);
    }

    public bool TryValidate(Guid workflowInstanceId, string? protectedGrant, out Guid userId)
    {
        userId = Guid.Empty;
        // TryValidate never throws for these inputs. Empty arguments, a grant from another
        // instance or key (CryptographicException), malformed JSON, or an expiry at or before now
        // all return false, with userId left empty.
        if (workflowInstanceId == Guid.Empty || string.IsNullOrWhiteSpace(protectedGrant))
            return false;
        try
        {
            var unprotected = ForInstance(workflowInstanceId).Unprotect(protectedGrant);
            var grant = JsonSerializer.Deserialize<GrantPayload>(unprotected);
            if (grant is null || grant.UserId == Guid.Empty || grant.ExpiresOnUtc <= _clock.UtcNow)
                return false;
            userId = grant.UserId;
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, which serve as the child purpose.
    /// </summary>
    private IDataProtector ForInstance(Guid workflowInstanceId)
        => _rootProtector.CreateProtector(workflowInstanceId.ToString("N"));

    private sealed record GrantPayload(Guid UserId, DateTimeOffset ExpiresOnUtc);
}
