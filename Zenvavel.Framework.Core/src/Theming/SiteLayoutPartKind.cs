namespace Zenvavel.Framework.Core.Theming;

/// <summary>Which slot of the site layout a reusable part fills.</summary>
public enum SiteLayoutPartKind
{
    Header,
    Footer,
}
