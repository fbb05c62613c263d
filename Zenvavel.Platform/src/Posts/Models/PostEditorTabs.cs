namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>گزینهٔ نوع نوشته در ویرایشگر.</summary>
/// <param name="Value">مقدار فرم.</param>
/// <param name="DisplayName">برچسب.</param>
/// <param name="Description">توضیح.</param>
public sealed record PostTypeOption(string Value, string DisplayName, string Description);

/// <summary>برچسب ترجمه در ویرایشگر.</summary>
/// <param name="Culture">فرهنگ.</param>
/// <param name="NativeName">نام بومی.</param>
/// <param name="HasTranslation">آیا ترجمه وجود دارد.</param>
/// <param name="IsCurrent">آیا در حال ویرایش است.</param>
public sealed record PostTranslationTab(string Culture, string NativeName, bool HasTranslation, bool IsCurrent);
