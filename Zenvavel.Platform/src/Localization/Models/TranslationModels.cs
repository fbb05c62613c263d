using Zenvavel.Framework.Core.Common;
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Localization.Models;

/// <summary>
/// The index model is built in LocalizationModels.cs; this part adds the entry totals under their
/// older names.
/// </summary>
public sealed partial record TranslationIndexModel
{
    public int TotalEntries => TotalStrings;

    public int MissingEntries => UntranslatedCount;
}

public sealed record TranslationListItem(
    Guid Id,
    string Key,
    string DefaultText,
    string Culture,
    string? Value,
    string Group,
    string Source,
    string StatusClass,
    string StatusText,
    int UsageCount);

/// <summary>
/// Built in TranslationEditModel.cs, which carries this copy's display name too.
/// </summary>
public sealed partial record TranslationEditModel;

/// <summary>
/// Json holds the file content as text, not an uploaded file. The import sends it unchanged along
/// with Culture as an argument. Built in TranslationImportModel.cs, which carries this copy's
/// display names too.
/// </summary>
public sealed partial record TranslationImportModel;
