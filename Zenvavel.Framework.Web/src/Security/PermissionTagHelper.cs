using Microsoft.AspNetCore.Razor.TagHelpers;

using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Framework.Web.Security;

/// <summary>
///     Renders a section of a view only when the current user holds the named permission. The tag name itself is
///     discarded - the element exists only to carry the directive - so only its content reaches the rendered HTML.
///     An empty <c>required</c> value or a denied check yields empty output.
/// </summary>
[HtmlTargetElement("permission", Attributes = RequiredAttributeName)]
public sealed class PermissionTagHelper : TagHelper
{
    private const string RequiredAttributeName = "required";

    private readonly IPermissionChecker _permissionChecker;

    public PermissionTagHelper(IPermissionChecker permissionChecker)
    {
        _permissionChecker = permissionChecker;
        Required = string.Empty;
    }

    [HtmlAttributeName(RequiredAttributeName)]
    public string Required { get; set; }

    public override async Task ProcessAsync(TagHelperContext context, TagHelperOutput output)
    {
        ArgumentNullException.ThrowIfNull(output);

        // A null tag name drops the wrapper element and renders only its content.
        output.TagName = null;

        // An empty permission is refused without calling the checker.
        if (string.IsNullOrEmpty(Required) || !await _permissionChecker.IsGrantedAsync(Required).ConfigureAwait(false))
        {
            // SuppressOutput clears the content, so nothing reaches the HTML.
            output.SuppressOutput();
        }
    }
}
