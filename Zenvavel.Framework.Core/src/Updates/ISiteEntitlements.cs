/*
 * Lists granted capabilities and a site limit, and says whether they are known.
 */
namespace Zenvavel.Framework.Core.Updates;

public interface ISiteEntitlements
{
    bool IsKnown { get; }

    IReadOnlyList<string> Granted { get; }

    int SiteLimit { get; }

    bool Has(string capability);
}
