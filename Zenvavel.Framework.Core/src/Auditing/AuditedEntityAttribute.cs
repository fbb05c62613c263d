namespace Zenvavel.Framework.Core.Auditing;

/// <summary>Marks an entity whose changes are written to the entity audit log.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class AuditedEntityAttribute : Attribute;
