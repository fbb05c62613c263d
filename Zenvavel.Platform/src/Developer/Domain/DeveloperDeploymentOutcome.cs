namespace Zenvavel.Platform.Features.Developer.Domain;

/// <summary>Closed outcomes of authority-driven incoming develop deployment.</summary>
public enum DeveloperDeploymentOutcome
{
    /// <summary>The deployment was accepted.</summary>
    Accepted = 0,

    /// <summary>The authorized identity could not enter the development workspace.</summary>
    Refused = 1,
}
