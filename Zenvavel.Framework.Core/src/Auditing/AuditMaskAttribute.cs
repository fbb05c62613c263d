namespace Zenvavel.Framework.Core.Auditing;

/// <summary>Records that a property changed without recording its values.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class AuditMaskAttribute : Attribute;
