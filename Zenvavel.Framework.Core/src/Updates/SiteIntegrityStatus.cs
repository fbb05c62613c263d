namespace Zenvavel.Framework.Core.Updates;

/// <summary>The state of the authenticated anti-rollback checkpoint.</summary>
public enum SiteIntegrityStatus
{
    Unlicensed,
    Valid,
    Tampered,
}
