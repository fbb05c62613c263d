namespace Zenvavel.Framework.Core.Security.ContentSecurity;

/// <summary>Outside origins a feature's forms post to, allowed in the form-action policy.</summary>
public sealed class FormActionOriginDescriptor
{
    /// <summary>Who declares them; named in the error for a malformed origin.</summary>
    public required string Name { get; init; }

    public IReadOnlyList<string> Origins { get; init; } = [];
}
