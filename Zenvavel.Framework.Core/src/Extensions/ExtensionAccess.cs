namespace Zenvavel.Framework.Core.Extensions;

/// <summary>What this site's licence lets it do with one extension kind.</summary>
public sealed record ExtensionAccess(ExtensionKind Kind, bool CanBrowse, bool CanInstall, bool CanSideload, bool IsKnown);
