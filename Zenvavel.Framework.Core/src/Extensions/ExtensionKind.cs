/*
 * Selects plugins or themes in extension manager and repository client calls.
 */
namespace Zenvavel.Framework.Core.Extensions;

public enum ExtensionKind
{
    Plugin,
    Theme,
}
