namespace Zenvavel.Framework.Core.Settings;

/// <summary>The input a settings property is edited with; <see cref="Auto"/> infers it from the property type.</summary>
public enum SettingsFieldKind
{
    Auto,
    Text,
    Number,
    Toggle,
    Select,
    DateTime,
    Html,
    Code,
    Image,
    NameList,
    Links
}
