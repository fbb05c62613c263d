namespace Zenvavel.Framework.Core.Mobile;

/// <summary>What a screen action runs on.</summary>
public enum MobileActionScope
{
    /// <summary>The screen as a whole; no rows need be chosen.</summary>
    Screen,

    /// <summary>The chosen rows; at least one must be chosen.</summary>
    Selection
}
