namespace Zenvavel.Framework.Core.Localization;

/// <summary>A translatable string a module defines: its key, default text and a note for translators.</summary>
public sealed record TranslationStringDefinition(string Key, string DefaultText, string? Description = null);
