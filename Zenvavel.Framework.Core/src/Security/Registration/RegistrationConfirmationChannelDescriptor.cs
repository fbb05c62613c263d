namespace Zenvavel.Framework.Core.Security.Registration;

/// <summary>A way registrations can be confirmed, as administrators choose it.</summary>
public sealed class RegistrationConfirmationChannelDescriptor
{
    /// <summary>The stored identifier; compared ordinally.</summary>
    public required string Key { get; init; }

    public required string DisplayName { get; init; }

    public string? Description { get; init; }

    public RegistrationConfirmationProof Proof { get; init; }

    public RegistrationContactChannel Contact { get; init; }

    public string? Icon { get; init; }

    public int Order { get; init; }

    /// <summary>Where the channel's delivery is set up.</summary>
    public string? SetupUrl { get; init; }

    public string? SetupLinkText { get; init; }
}
