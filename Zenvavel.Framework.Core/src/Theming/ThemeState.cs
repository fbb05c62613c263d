namespace Zenvavel.Framework.Core.Theming;

/// <summary>Where a discovered theme stands after start-up.</summary>
public enum ThemeState
{
    /// <summary>Installed but not part of the active chain, so not loaded.</summary>
    Enabled,

    /// <summary>Loaded and usable.</summary>
    Loaded,

    /// <summary>Its manifest or files failed validation.</summary>
    Invalid,

    /// <summary>Made for another platform version.</summary>
    Incompatible,

    /// <summary>Needs a plugin or parent theme that is not there.</summary>
    MissingDependency,

    /// <summary>Failed while loading.</summary>
    Faulted,
}
