using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Extensions;
using Zenvavel.Framework.Web.Mvc;

namespace Zenvavel.Framework.Web.Extensions;

/// <summary>
/// The marketplace endpoints shared by a module's Admin and Storefront
/// controllers. Everything here is a read against the repository - nothing
/// writes, nothing touches the platform. Installing is
/// <see cref="ExtensionManagementController"/>'s business, which keeps the
/// "may browse" and "may change" rights separate.
/// </summary>
/// <remarks>
/// <para>
/// Responses are the standard ajax envelope, so the shared management script
/// reads the repository exactly like the installed list and reports failures
/// through the same helper. A repository that cannot be reached answers
/// 422 with the error message rather than 500: it is an expected condition -
/// no network, the operator not being entitled - and the page renders a
/// message, not an error.
/// </para>
/// </remarks>
public abstract class ExtensionRepositoryController : Controller
{
    /// <summary>Longest redemption code accepted, before it reaches the network.</summary>
    private const int MaxCodeLength = 96;

    /// <summary>
    /// Used directly only for image bytes; catalogue, detail and licence calls go through
    /// Extensions.
    /// </summary>
    private readonly IExtensionRepositoryClient repository;

    protected ExtensionRepositoryController(
        IExtensionManager extensions,
        IExtensionRepositoryClient repository)
    {
        Extensions = extensions;
        this.repository = repository;
    }

    protected IExtensionManager Extensions { get; }

    /// <summary>The kind this controller's area manages. Each controller says so itself.</summary>
    protected abstract ExtensionKind Kind { get; }

    /// <summary>
    /// One page of the repository's catalogue for this kind.
    /// </summary>
    [HttpGet("repository")]
    public async Task<IActionResult> Repository(
        string? search,
        string? category,
        string? tag,
        string? sort,
        int page = 1,
        int pageSize = 12,
        CancellationToken cancellationToken = default)
    {
        // page and pageSize are passed through unchecked here; any bounds are up to BrowseAsync.
        var listing = await Extensions.BrowseAsync(
            Kind,
            new ExtensionBrowseQuery(search, category, tag, sort),
            page,
            pageSize,
            cancellationToken);

        // A failed lookup becomes the ajax failure envelope with the repository's message, not an
        // exception.
        return listing.IsSuccess
            ? this.AjaxSuccess("مخزن دریافت شد.", listing.Value)
            : this.AjaxFailure(listing.Error.Message);
    }

    /// <summary>
    /// One package's screenshots, tags and version changes - data the browse
    /// page does not carry, fetched when its detail sheet opens. Failing to
    /// reach the repository is reported to the caller.
    /// </summary>
    [HttpGet("repository/{id}/detail")]
    public async Task<IActionResult> RepositoryDetail(string id, CancellationToken cancellationToken)
    {
        var detail = await Extensions.GetDetailAsync(Kind, id, cancellationToken);
        return detail.IsSuccess
            ? this.AjaxSuccess("جزئیات بسته دریافت شد.", detail.Value)
            : this.AjaxFailure(detail.Error.Message);
    }

    /// <summary>
    /// One screenshot, proxied through the host - see
    /// <see cref="IExtensionRepositoryClient.GetScreenshotAsync"/> for why a
    /// browser does not fetch the storage origin itself.
    /// </summary>
    [HttpGet("repository/{id}/screenshots/{index:int}")]
    public async Task<IActionResult> RepositoryScreenshot(string id, int index, CancellationToken cancellationToken)
    {
        // index is not range-checked here; an out-of-range index simply yields a failed result.
        var image = await repository.GetScreenshotAsync(Kind, id, index, cancellationToken);
        // Any screenshot failure, network errors included, answers 404, so the image element shows
        // nothing instead of an error page.
        return image.IsSuccess
            ? this.ProxiedAsset(image.Value.Content, image.Value.ContentType, ImageMaxAge)
            : NotFound();
    }

    /// <summary>
    /// One package's icon, proxied through the host.
    /// </summary>
    /// <remarks>
    /// Not <c>/marketplace-icon</c>, which the installed module uses for its
    /// own bundled icon: an installed module always has one, but a package
    /// only offered for installing has nothing on disk until it is - and the
    /// image bytes belong to the repository, not the installation.
    /// </remarks>
    [HttpGet("repository/{id}/icon")]
    public async Task<IActionResult> RepositoryIcon(string id, CancellationToken cancellationToken)
    {
        var icon = await repository.GetIconAsync(Kind, id, cancellationToken);
        // An icon failure defers to MissingIcon so each area can pick its own fallback.
        return icon.IsSuccess
            ? this.ProxiedAsset(icon.Value.Content, icon.Value.ContentType, ImageMaxAge)
            : MissingIcon();
    }

    /// <summary>
    /// Every permissive image response: a screenshot and an icon share a
    /// lifetime because they come from the same listing entry.
    /// </summary>
    private static readonly TimeSpan ImageMaxAge = TimeSpan.FromHours(1);

    /// <summary>
    /// What to answer when the repository has no icon to show. Areas have
    /// different "nothing fetchable" actions, so the controller says which.
    /// </summary>
    protected virtual IActionResult MissingIcon() => NotFound();

    /// <summary>
    /// A permissive binary response, cached the way the repository image
    /// endpoints cache.
    /// </summary>
    protected IActionResult CachedImage(byte[] content, string contentType)
        => this.ProxiedAsset(content, contentType, ImageMaxAge);

    /// <summary>
    /// Redeem a purchase code against the signed-in user's purchases. The
    /// token that makes that meaningful is the one the platform already
    /// holds; the host never asks the operator for it.
    /// </summary>
    /// <param name="check">
    /// Verify only, without redeeming the code.
    /// </param>
    [HttpPost("license")]
    public async Task<IActionResult> License(
        string id,
        string? code,
        bool check,
        CancellationToken cancellationToken)
    {
        // The id is checked before any call, so a malformed id never reaches the repository or the
        // licence store.
        if (!ExtensionIdentity.IsCanonicalId(id))
            return this.AjaxFailure("شناسهٔ بسته معتبر نیست.");

        // A null code passes on to the licence calls; only an overlong one is refused here, before
        // any network call.
        if (code is not null && code.Length > MaxCodeLength)
            return this.AjaxFailure("کد لایسنس واردشده بیش از حد طولانی است.");

        // The check flag picks between a read-only verification and a redemption; both go through
        // the same envelope below.
        var answer = check
            ? await Extensions.CheckLicenseAsync(Kind, id, code, cancellationToken)
            : await Extensions.RedeemLicenseAsync(Kind, id, code, cancellationToken);
        // Transport failures use the failure envelope; a reply that denies the licence still
        // succeeds, with granted false and the error code.
        if (answer.IsFailure)
            return this.AjaxFailure(answer.Error.Message);

        return this.AjaxSuccess(answer.Value.Message, new
        {
            granted = answer.Value.Granted,
            error = answer.Value.ErrorCode,
            source = answer.Value.Source,
            sourceLabel = ExtensionGrantSources.Label(answer.Value.Source),
            expiresAtUtc = answer.Value.ExpiresAtUtc,
            updatesUntilUtc = answer.Value.UpdatesUntilUtc,
        });
    }

    /// <summary>
    /// The signed-in user's license standing for this package, and how its
    /// subscription can be renewed.
    /// </summary>
    /// <remarks>
    /// Read on the detail page's own load rather than once for the grid,
    /// which does not carry it - see
    /// <see cref="IExtensionRepositoryClient.GetLicenseInfoAsync"/> for what
    /// that costs the caller.
    /// </remarks>
    [HttpGet("license-info")]
    public async Task<IActionResult> LicenseInfo(string id, CancellationToken cancellationToken)
    {
        // Same canonical-id rule as License, so both endpoints refuse the same ids.
        if (!ExtensionIdentity.IsCanonicalId(id))
            return this.AjaxFailure("شناسهٔ بسته معتبر نیست.");

        var info = await Extensions.GetLicenseInfoAsync(Kind, id, cancellationToken);
        if (info.IsFailure)
            return this.AjaxFailure(info.Error.Message);

        return this.AjaxSuccess(info.Value.Message, new
        {
            licensed = info.Value.Licensed,
            status = info.Value.Status,
            statusLabel = info.Value.StatusLabel,
            requiresLicense = info.Value.RequiresLicense,
            packageName = info.Value.PackageName,
            codeHint = info.Value.CodeHint,
            grantMode = info.Value.GrantMode,
            grantModeLabel = info.Value.GrantModeLabel,
            activatedAtUtc = info.Value.ActivatedAtUtc,
            expiresAtUtc = info.Value.ExpiresAtUtc,
            remainingDays = info.Value.RemainingDays,
            updatesUntilUtc = info.Value.UpdatesUntilUtc,
            remainingUpdateDays = info.Value.RemainingUpdateDays,
            updatesIncluded = info.Value.UpdatesIncluded,
            lastValidatedAtUtc = info.Value.LastValidatedAtUtc,
            validationCount = info.Value.ValidationCount,
        });
    }
}
