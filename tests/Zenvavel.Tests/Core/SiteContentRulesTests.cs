using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Seo;
using Zenvavel.Framework.Core.Surface;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Core.Typography;

namespace Zenvavel.Tests.Core;

public sealed class SiteContentRulesTests
{
    [Theory]
    [InlineData("vazirmatn", true)]
    [InlineData("yekan-bakh", true)]
    [InlineData("a1-b2", true)]
    [InlineData("Vazirmatn", false)]
    [InlineData("-serif", false)]
    [InlineData("serif-", false)]
    [InlineData("two--dashes", false)]
    [InlineData("1font", false)]
    [InlineData("", false)]
    [InlineData("abcdefghijklmnopqrstuvwxyzabcdefg", false)]
    public void Font_family_keys_are_lowercase_kebab_case_up_to_32_characters(string key, bool valid)
        => Assert.Equal(valid, FontFamilyKeys.IsValidKey(key));

    [Fact]
    public void Font_family_key_attribute_honours_inherit_empty_and_the_registry()
    {
        var strict = new FontFamilyKeyAttribute();
        var lenient = new FontFamilyKeyAttribute { AllowInherit = true, AllowEmpty = true };
        var withoutRegistry = new ValidationContext(new object());
        Assert.NotNull(strict.GetValidationResult("inherit", withoutRegistry));
        Assert.NotNull(strict.GetValidationResult("", withoutRegistry));
        Assert.Null(lenient.GetValidationResult("inherit", withoutRegistry));
        Assert.Null(lenient.GetValidationResult(null, withoutRegistry));
        Assert.Null(strict.GetValidationResult("mono", withoutRegistry));

        var withRegistry = new ValidationContext(new object(), new RegistryServices(), null);
        Assert.Null(strict.GetValidationResult("vazirmatn", withRegistry));
        Assert.NotNull(strict.GetValidationResult("mono", withRegistry));
    }

    [Fact]
    public void Layout_resolutions_suppress_the_theme_markup_unless_the_theme_owns_the_slot()
    {
        var partId = Guid.NewGuid();
        Assert.True(SiteLayoutResolution.Hidden.SuppressDefault);
        Assert.Null(SiteLayoutResolution.Hidden.PartId);
        Assert.False(SiteLayoutResolution.ThemeOwned.SuppressDefault);
        Assert.Equal(partId, SiteLayoutResolution.Part(partId).PartId);
        Assert.Equal(SiteLayoutPartMode.Inherit, default(SiteLayoutPartChoice).Mode);
    }

    [Fact]
    public void Post_types_support_only_their_features_and_taxonomies_need_name_and_slug_for_a_default_term()
    {
        var type = new PostTypeDescriptor
        {
            SystemName = "note", SingularDisplayName = "n", PluralDisplayName = "n", RoutePrefix = "notes", ArchiveSlug = "notes",
            Features = PostTypeFeatures.Title | PostTypeFeatures.Seo,
        };
        Assert.True(type.Supports(PostTypeFeatures.Seo));
        Assert.False(type.Supports(PostTypeFeatures.Authorship));
        Assert.False(type.Supports(PostTypeFeatures.Title | PostTypeFeatures.Comments));
        Assert.True(new TaxonomyDescriptor { SystemName = "c", DisplayName = "c", DefaultTermName = "x", DefaultTermSlug = "x" }.HasDefaultTerm);
        Assert.False(new TaxonomyDescriptor { SystemName = "t", DisplayName = "t", DefaultTermName = "x" }.HasDefaultTerm);
    }

    [Fact]
    public void Only_a_headless_surface_requires_the_api_for_recovery()
    {
        Assert.False(SiteSurfacePolicy.Allow.IsRecoveryRequired);
        Assert.True(SiteSurfacePolicy.Allow.IsPublicSiteEnabled && SiteSurfacePolicy.Allow.ArePanelsEnabled);
        var headless = new SiteSurfacePolicy { Mode = SiteSurfaceMode.HeadlessOnly };
        Assert.True(headless.IsRecoveryRequired);
        Assert.False(headless.IsPublicSiteEnabled || headless.ArePanelsEnabled);
    }

    [Fact]
    public void Robots_defaults_close_the_whole_site_only_when_search_engines_are_refused()
    {
        Assert.Equal(["Disallow: /"], RobotsDefaults.For(false).Select(rule => rule.ToString()));
        Assert.DoesNotContain(RobotsDefaults.For(true), rule => rule.Path == "/");
    }

    private sealed class RegistryServices : IServiceProvider
    {
        public object? GetService(Type serviceType) => serviceType == typeof(IFontFamilyRegistry) ? new OneFamily() : null;
    }

    private sealed class OneFamily : IFontFamilyRegistry
    {
        private static readonly FontFamilyDescriptor Vazirmatn = new() { Key = "vazirmatn", DisplayName = "v", CssStack = "Vazirmatn" };

        public IReadOnlyList<FontFamilyDescriptor> All => [Vazirmatn];

        public IReadOnlyList<FontFamilyDescriptor> Selectable => All;

        public FontFamilyDescriptor? Find(string? key) => key == Vazirmatn.Key ? Vazirmatn : null;

        public string Stack(string? key, string? fallback = null) => Find(key)?.CssStack ?? fallback ?? "inherit";

        public string BuildFaceCss(IEnumerable<string> keys) => string.Empty;
    }
}
