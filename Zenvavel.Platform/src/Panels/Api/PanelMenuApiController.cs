using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Panels;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Web.Api;
using Zenvavel.Framework.Web.Panels;

namespace Zenvavel.Platform.Features.Panels.Api;

/// <summary>
/// One node of the panel menu, stripped down to what a client may see: the permission key
/// itself never leaves the server (spec.md §8.4). <see cref="Can"/> holds the decision for
/// every node the caller is shown — the server stays the only judge.
/// </summary>
public sealed record PanelMenuNodeModel(
    string Id,
    string Label,
    string? Url,
    string? Icon,
    IReadOnlyDictionary<string, bool> Can,
    IReadOnlyList<PanelMenuNodeModel> Children);

/// <summary>
/// Everything a client needs to re-render the panel sidebar: <see cref="Revision"/> is the
/// change signal — an unchanged value means no work to do. It is a hash over the projected
/// menu, including the per-node permission decisions, without exposing the permission keys.
/// </summary>
public sealed record PanelMenuModel(string Panel, string Revision, IReadOnlyList<PanelMenuNodeModel> Items);

/// <summary>
/// The admin panel's menu endpoint (spec.md §16.3). Read-only: nothing here writes, clients
/// observe changes by polling and comparing the revision.
/// Gated by the panel's own <c>AccessPermission</c> and named ApiGroup "core" (spec.md §10.11).
/// </summary>
[ZenvavelApiGroup("core")]
[Route("api/core/panel")]
public sealed class PanelMenuApiController : ZenvavelApiControllerBase
{
    private readonly IPanelMenuService _menus;
    private readonly IPanelRegistry _panels;
    private readonly IPermissionChecker _permissions;

    /// <summary>
    /// Constructor for ASP.NET Core dependency injection.
    /// </summary>
    public PanelMenuApiController(IPanelMenuService menus, IPanelRegistry panels, IPermissionChecker permissions)
    {
        _menus = menus;
        _panels = panels;
        _permissions = permissions;
    }

    /// <summary>The caller's own visible menu for the panel, filtered per node by permission.</summary>
    [HttpGet("menu")]
    [ProducesResponseType(typeof(ApiResponse<PanelMenuModel>), StatusCodes.Status200OK)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status403Forbidden)]
    [ProducesResponseType(typeof(ApiResponse<object?>), StatusCodes.Status404NotFound)]
    public async Task<IActionResult> Menu(
        [FromQuery] string panel = "admin",
        CancellationToken cancellationToken = default)
    {
        var descriptor = _panels.Find(panel);
        if (descriptor is null) return ApiNotFound("چنین پنلی در این سایت وجود ندارد.");

        var permission = descriptor.AccessPermission;
        // A null or empty AccessPermission leaves the panel open to any caller who reaches this
        // action.
        if (permission is not null
            && permission.Length > 0
            && !await _permissions.IsGrantedAsync(permission, cancellationToken).ConfigureAwait(false))
        {
            return new ObjectResult(ApiResponse<object?>.Fail(
                new ApiError("forbidden", "دسترسی به این پنل را ندارید."), CurrentCulture))
            {
                StatusCode = StatusCodes.Status403Forbidden,
            };
        }

        var items = await _menus.GetVisibleItemsAsync(descriptor.Id, cancellationToken).ConfigureAwait(false);
        // One cache per request, so a permission shared by many actions is checked only once.
        var decided = new Dictionary<string, bool>(StringComparer.Ordinal);
        var projected = await ProjectAsync(items, decided, cancellationToken).ConfigureAwait(false);

        return ApiOk(new PanelMenuModel(descriptor.Id, Digest(projected), projected));
    }

    private async Task<IReadOnlyList<PanelMenuNodeModel>> ProjectAsync(
        IReadOnlyList<PanelMenuItem> items,
        Dictionary<string, bool> decided,
        CancellationToken cancellationToken)
    {
        var result = new List<PanelMenuNodeModel>(items.Count);
        foreach (var item in items)
        {
            // Checked per node so a cancelled request stops between permission checks, not only at
            // awaits.
            cancellationToken.ThrowIfCancellationRequested();

            var can = new Dictionary<string, bool>(item.Actions.Count, StringComparer.Ordinal);
            foreach (var action in item.Actions)
            {
                // A duplicate action id keeps the last decision, because the assignment overwrites
                // rather than throwing.
                can[action.Id] = await IsGrantedAsync(action.RequiredPermission, decided, cancellationToken)
                    .ConfigureAwait(false);
            }

            // A leaf shares the empty array instead of allocating a new list.
            var children = item.Children.Count == 0
                ? Array.Empty<PanelMenuNodeModel>()
                : await ProjectAsync(item.Children, decided, cancellationToken).ConfigureAwait(false);

            result.Add(new PanelMenuNodeModel(item.Id, item.DisplayName, item.Url, item.Icon, can, children));
        }

        return result.AsReadOnly();
    }

    private async Task<bool> IsGrantedAsync(
        string permission, Dictionary<string, bool> decided, CancellationToken cancellationToken)
    {
        if (decided.TryGetValue(permission, out var granted)) return granted;

        granted = await _permissions.IsGrantedAsync(permission, cancellationToken).ConfigureAwait(false);
        decided[permission] = granted;
        return granted;
    }

    /// <summary>
    /// Stable digest of everything a client acts on — ids, URLs, icons and the per-node
    /// decisions — so a grant change on an otherwise identical menu still moves the revision.
    /// Truncated on purpose: it is a freshness token, not an integrity guarantee.
    /// </summary>
    private static string Digest(IReadOnlyList<PanelMenuNodeModel> nodes)
    {
        var builder = new StringBuilder();
        Append(nodes, builder);

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        // Keeps the first 16 hex characters, 64 bits of the SHA-256, enough to detect change
        // between polls.
        return Convert.ToHexStringLower(hash)[..16];
    }

    internal static void Append(IReadOnlyList<PanelMenuNodeModel> items, StringBuilder builder)
    {
        foreach (var item in items)
        {
            // The label is left out, so a label-only change does not move the revision.
            builder.Append(item.Id).Append('|').Append(item.Url).Append('|').Append(item.Icon).Append('|');
            // Entries are hashed in dictionary enumeration order; a stable revision relies on the
            // same menu giving the same insertion order.
            foreach (var (action, granted) in item.Can)
            {
                builder.Append(action).Append('=').Append(granted ? '1' : '0').Append(',');
            }

            // ';' opens the child list and ')' closes it, so the same nodes nested differently
            // hash differently.
            builder.Append(';');
            Append(item.Children, builder);
            builder.Append(')');
        }
    }
}
