namespace Zenvavel.Framework.Core.Validation;

/// <summary>Shows a field only while another field's value passes <see cref="Operator"/> against <see cref="Value"/>.</summary>
public sealed record ValueCondition(string Field, string Operator, string? Value);
