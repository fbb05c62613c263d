namespace Zenvavel.Framework.Core.Theming;

/// <summary>The header and footer choices of the content item the current request renders.</summary>
public interface IContentLayoutContext
{
    SiteLayoutPartChoice Header { get; }

    SiteLayoutPartChoice Footer { get; }

    void SetChoices(SiteLayoutPartChoice header, SiteLayoutPartChoice footer);
}
