using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// The framework's implementation of the neutral content seam — holds the header and footer
/// choices the content layer sets; this is what the resolver reads.
/// </summary>
internal sealed class ContentLayoutContext : IContentLayoutContext
{
    public SiteLayoutPartChoice Header { get; private set; }

    public SiteLayoutPartChoice Footer { get; private set; }

    /// <summary>
    /// Both kinds are set together; until this runs each property holds its type's default value.
    /// </summary>
    public void SetChoices(SiteLayoutPartChoice header, SiteLayoutPartChoice footer)
    {
        Header = header;
        Footer = footer;
    }
}
