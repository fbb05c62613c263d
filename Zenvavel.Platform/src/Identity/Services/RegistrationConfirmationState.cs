using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security.Registration;
using System.Text.Json.Serialization;

namespace Zenvavel.Platform.Features.Identity.Services;

/// <summary>
/// Continuation state for the registration confirmation page.
/// </summary>
public sealed record RegistrationConfirmationState(
    Guid ConfirmationId,
    RegistrationConfirmationProof Proof,
    string ChannelKey,
    string MaskedDestination,
    int SecondsUntilExpiry,
    int SecondsUntilResend,
    int SendsRemaining);
