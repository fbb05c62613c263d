/*
 * Checks the font-family key rules. The key pattern is tested on its own, and then through
 * FontFamilyKeyAttribute. Without a registry, the attribute checks only the pattern; with one, it
 * also requires the key to be registered. RegistryServices supplies OneFamily, a registry holding
 * a single family, through the validation context.
 */
using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Typography;

namespace Zenvavel.Tests.Core;

public sealed class SiteContentRulesTests
{
    /// <summary>
    /// Keys start with a letter and use lower-case letters and digits, with single dashes only
    /// between parts. The 33-character key is refused.
    /// </summary>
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
        // By default "inherit" and empty are errors. AllowInherit and AllowEmpty let them through,
        // and null also passes the lenient attribute.
        Assert.NotNull(strict.GetValidationResult("inherit", withoutRegistry));
        Assert.NotNull(strict.GetValidationResult("", withoutRegistry));
        Assert.Null(lenient.GetValidationResult("inherit", withoutRegistry));
        Assert.Null(lenient.GetValidationResult(null, withoutRegistry));
        // With no registry in the context, any well-formed key passes. Once a registry is
        // supplied, an unregistered key such as "mono" fails.
        Assert.Null(strict.GetValidationResult("mono", withoutRegistry));

        var withRegistry = new ValidationContext(new object(), new RegistryServices(), null);
        Assert.Null(strict.GetValidationResult("vazirmatn", withRegistry));
        Assert.NotNull(strict.GetValidationResult("mono", withRegistry));
    }

    private sealed class RegistryServices : IServiceProvider
    {
        /// <summary>
        /// Answers only for IFontFamilyRegistry and returns null for every other service type.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IFontFamilyRegistry) ? new OneFamily() : null;
    }

    private sealed class OneFamily : IFontFamilyRegistry
    {
        private static readonly FontFamilyDescriptor Vazirmatn = new() { Key = "vazirmatn", DisplayName = "v", CssStack = "Vazirmatn" };

        public IReadOnlyList<FontFamilyDescriptor> All => [Vazirmatn];

        public IReadOnlyList<FontFamilyDescriptor> Selectable => All;

        public FontFamilyDescriptor? Find(string? key) => key == Vazirmatn.Key ? Vazirmatn : null;

        /// <summary>
        /// When the key is not found, falls back to the given fallback, then to "inherit".
        /// </summary>
        public string Stack(string? key, string? fallback = null) => Find(key)?.CssStack ?? fallback ?? "inherit";

        public string BuildFaceCss(IEnumerable<string> keys) => string.Empty;
    }
}
