namespace Zenvavel.Framework.Core.Auditing;

/// <summary>What happened to an audited entity.</summary>
public enum AuditAction
{
    Created,
    Modified,
    Deleted,
    Restored
}
