namespace Zenvavel.Framework.Core.Settings;

/// <summary>How a property of a settings document appears in its schema.</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class SettingsFieldAttribute(SettingsFieldKind kind = SettingsFieldKind.Auto) : Attribute
{
    public SettingsFieldKind Kind { get; } = kind;

    /// <summary>The group the field is shown under.</summary>
    public string? Group { get; set; }

    public int Order { get; set; }

    public string? Help { get; set; }

    /// <summary>Shown but never written from a client.</summary>
    public bool ReadOnly { get; set; }

    /// <summary>The value is never sent to a client.</summary>
    public bool Sensitive { get; set; }
}
