namespace Zenvavel.Framework.Core.Auditing;

/// <summary>Leaves a property out of the entity audit log.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AuditIgnoreAttribute : Attribute;
