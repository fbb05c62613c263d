/*
 * Pins down two string-rule helpers through examples: how a logical asset path with a module
 * prefix, a "~/" prefix or a leading slash becomes a root-relative URL, and which channel names
 * the realtime layer accepts. The asset tests check TryResolve's output and its refusals, plus the
 * theme helpers. The channel test checks validation, prefix validation and the split into realm
 * and remainder.
 */
using Zenvavel.Framework.Core.Assets;
using Zenvavel.Framework.Core.Realtime;

namespace Zenvavel.Tests.Core;

public sealed class AssetAndChannelRulesTests
{
    /// <summary>
    /// Prefix matching ignores case, so "Platform:" and "platform:" both resolve. "framework" maps
    /// to the Framework.Web content folder, and any other dotted module name is used as written.
    /// "~/" drops the tilde, and a path that already starts with a slash passes through unchanged.
    /// </summary>
    [Theory]
    [InlineData("platform:css/zenvavel-widgets.css", "/_content/Platform/css/zenvavel-widgets.css")]
    [InlineData("Platform:tinymce", "/_content/Platform/tinymce")]
    [InlineData("framework:js/zenvavel-guide.js", "/_content/Framework.Web/js/zenvavel-guide.js")]
    [InlineData("My.Plugin:img/a.png", "/_content/My.Plugin/img/a.png")]
    [InlineData("~/css/site.css", "/css/site.css")]
    [InlineData("/media/42/logo.png", "/media/42/logo.png")]
    public void Logical_asset_paths_resolve_to_root_relative_paths(string logical, string expected)
    {
        Assert.True(ModuleAssets.TryResolve(logical, out var resolved));
        Assert.Equal(expected, resolved);
    }

    /// <summary>
    /// TryResolve refuses "theme:" even though IsThemeScheme accepts it below. It also refuses
    /// absolute and protocol-relative URLs, parent segments, query strings, an empty relative part
    /// and a name with no prefix.
    /// </summary>
    [Theory]
    [InlineData("theme:css/site.css")]
    [InlineData("https://cdn.example/a.js")]
    [InlineData("//cdn.example/a.js")]
    [InlineData("platform:../secret.txt")]
    [InlineData("platform:css/a.css?v=1")]
    [InlineData("platform:")]
    [InlineData("plain.css")]
    public void Unsafe_or_unresolvable_asset_paths_are_refused(string logical)
    {
        Assert.False(ModuleAssets.TryResolve(logical, out _));
    }

    [Fact]
    public void Theme_paths_keep_their_relative_part_and_bad_module_names_throw()
    {
        Assert.True(ModuleAssets.IsThemeScheme("Theme:js/controls.js"));
        Assert.Equal("js/controls.js", ModuleAssets.RelativeOf("theme:js/controls.js"));
        Assert.Throws<ArgumentException>(() => ModuleAssets.BasePath("../x"));
    }

    [Fact]
    public void Channel_names_need_a_lowercase_realm_and_split_at_the_first_dot()
    {
        Assert.True(RealtimeChannelName.IsValid("orders.42.Status"));
        Assert.True(RealtimeChannelName.IsValid("orders"));
        Assert.False(RealtimeChannelName.IsValid("Orders.42"));
        Assert.False(RealtimeChannelName.IsValid("orders..42"));
        Assert.False(RealtimeChannelName.IsValid("orders.4 2"));
        Assert.False(RealtimeChannelName.IsValid("orders.42", maxLength: 5));
        Assert.False(RealtimeChannelName.IsValidPrefix("9orders"));

        // The split happens at the first dot only, so the remainder keeps its inner dots. A name
        // with no dot has no remainder and is refused.
        Assert.True(RealtimeChannelName.TrySplit("orders.42.status", out var realm, out var rest));
        Assert.Equal(("orders", "42.status"), (realm, rest));
        Assert.False(RealtimeChannelName.TrySplit("orders", out _, out _));
    }
}
