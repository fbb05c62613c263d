using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A page of choices for a lookup field; HasMore tells whether a next page exists.</summary>
public sealed record MobileLookupPage(IReadOnlyList<SettingsChoice> Items, bool HasMore);
