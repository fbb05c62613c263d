/*
 * One language tab, naming its culture and whether a translation exists and is current.
 */
namespace Zenvavel.Platform.Features.Pages.Models;

public sealed record PageTranslationTab(
    string Culture,
    string NativeName,
    bool HasTranslation,
    bool IsCurrent);
