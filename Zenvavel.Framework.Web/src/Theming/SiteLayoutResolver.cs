/*
 * Fills the header or footer slot for one render. ResolveAsync caches the answer per kind,
 * ResolveCoreAsync applies the ordered checks, and ExistsAsync accepts a candidate part only if
 * the catalog knows it under the same kind.
 */
using Zenvavel.Framework.Core.Theming;

namespace Zenvavel.Framework.Web.Theming;

/// <summary>
/// The framework's <see cref="ISiteLayoutResolver"/> — per kind: the content's choice, else the
/// policy's default part, else the theme's own markup.
/// </summary>
/// <remarks>
/// Resolved at most once per kind per instance: later asks get the cached resolution.
/// </remarks>
internal sealed class SiteLayoutResolver : ISiteLayoutResolver
{
    private IContentLayoutContext _contentLayout;
    private readonly ISiteLayoutPolicyProvider? _policy;
    private readonly ISiteLayoutPartCatalog? _catalog;

    private SiteLayoutResolution? _header;
    private SiteLayoutResolution? _footer;

    public SiteLayoutResolver(
        IContentLayoutContext contentLayout,
        IEnumerable<ISiteLayoutPolicyProvider> policyProviders,
        IEnumerable<ISiteLayoutPartCatalog> catalogs)
    {
        _contentLayout = contentLayout;
        // Only the first registered policy provider and catalog are used, and any later
        // registrations are ignored; if none is registered the field stays null and its step is
        // skipped.
        _policy = policyProviders.FirstOrDefault();
        _catalog = catalogs.FirstOrDefault();
    }

    public async ValueTask<SiteLayoutResolution> ResolveAsync(
        SiteLayoutPartKind kind,
        CancellationToken cancellationToken = default)
    {
        // Any kind other than Header reads and writes the footer slot.
        SiteLayoutResolution? cached = kind == SiteLayoutPartKind.Header ? _header : _footer;
        if (cached is not null)
        {
            return cached;
        }

        SiteLayoutResolution resolved = await ResolveCoreAsync(kind, cancellationToken).ConfigureAwait(false);

        if (kind == SiteLayoutPartKind.Header)
        {
            _header = resolved;
        }
        else
        {
            _footer = resolved;
        }

        return resolved;
    }

    private async Task<SiteLayoutResolution> ResolveCoreAsync(
        SiteLayoutPartKind kind, CancellationToken cancellationToken)
    {
        SiteLayoutPartChoice choice = kind == SiteLayoutPartKind.Header ? _contentLayout.Header : _contentLayout.Footer;
        // None hides the slot outright: the policy default is not consulted, so no default chrome
        // appears either.
        if (choice.Mode == SiteLayoutPartMode.None)
        {
            return SiteLayoutResolution.Hidden;
        }

        // A Named choice whose part is missing or of the other kind does not hide the slot; it
        // falls through to the policy default, then to theme markup.
        if (choice.Mode == SiteLayoutPartMode.Named && choice.PartId is { } named
            && await ExistsAsync(named, kind, cancellationToken).ConfigureAwait(false))
        {
            return SiteLayoutResolution.Part(named);
        }

        // Without a policy there is no default part, so the theme's own markup is used.
        if (_policy is null)
        {
            return SiteLayoutResolution.ThemeOwned;
        }

        SiteLayoutDefaults defaults = await _policy.GetDefaultsAsync(cancellationToken).ConfigureAwait(false);
        Guid? defaultId = kind == SiteLayoutPartKind.Header ? defaults.HeaderPartId : defaults.FooterPartId;
        return defaultId is { } id && await ExistsAsync(id, kind, cancellationToken).ConfigureAwait(false)
            ? SiteLayoutResolution.Part(id)
            : SiteLayoutResolution.ThemeOwned;
    }

    private async Task<bool> ExistsAsync(Guid partId, SiteLayoutPartKind kind, CancellationToken cancellationToken)
    {
        // With no catalog every candidate fails here, so resolution can only be Hidden or
        // ThemeOwned.
        if (_catalog is null)
        {
            return false;
        }

        SiteLayoutPartOption? option = await _catalog.FindAsync(partId, cancellationToken).ConfigureAwait(false);
        // Example: a footer part's id chosen for the header is found but fails the kind match, so
        // it is treated as absent.
        return option is not null && option.Kind == kind;
    }
}
