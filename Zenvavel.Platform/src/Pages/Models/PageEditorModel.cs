/*
 * Holds the page editor's form state: bound fields that carry validation limits, plus
 * ValidateNever fields that the server fills for display, such as permissions, paths, timestamps,
 * author and language lists, and editor panels. Posted values pass through the attributes, while
 * the display fields are never checked against the request. IsNew and IsPublished are derived from
 * Id and Status. CreatePanelContext turns the identifiers and culture into the context the editor
 * panels receive.
 */
using ComponentModel = System.ComponentModel;

using Zenvavel.Framework.Core.Content;
using Zenvavel.Framework.Core.Security;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Web.Seo;
using Zenvavel.Platform.Features.Pages.Domain;
using Zenvavel.Platform.Features.Pages.Services;

namespace Zenvavel.Platform.Features.Pages.Models;

/// <summary>
/// Autosave data shown with the editor: when it was last updated and whether it conflicts with the
/// saved page.
/// </summary>
public sealed record PageAutosaveNotice(
    DateTimeOffset UpdatedOnUtc,
    bool HasConflict);
public sealed class PageEditorModel
{
    /// <summary>
    /// Shared cap for Body; PageAutosaveInput's Body uses it too.
    /// </summary>
    public const int MaxBodyChars = 2_000_000;

    /// <summary>
    /// Character limit for one custom field value; no attribute in this model applies it.
    /// </summary>
    public const int MaxCustomFieldValueChars = 16_000;

    public const int MaxCustomFields = 50;

    public Guid Id { get; set; }

    public Guid TranslationId { get; set; }

    /// <summary>
    /// Unlike PageAutosaveInput, no Required attribute is on this property.
    /// </summary>
    public string RowVersion { get; set; }

    [ComponentModel::DataAnnotations.StringLength(400)]
    [ComponentModel::DataAnnotations.Display(Name = "عنوان")]
    public string? Title { get; set; }

    [ComponentModel::DataAnnotations.StringLength(400)]
    [ComponentModel::DataAnnotations.Display(Name = "نامک")]
    public string? Slug { get; set; }

    [ComponentModel::DataAnnotations.StringLength(MaxBodyChars)]
    [ComponentModel::DataAnnotations.Display(Name = "محتوا")]
    public string? Body { get; set; }

    /// <summary>
    /// Required and capped at 16 characters, and CreatePanelContext passes it on unchanged.
    /// </summary>
    [ComponentModel::DataAnnotations.Required]
    [ComponentModel::DataAnnotations.StringLength(16)]
    public string EditCulture { get; set; } = string.Empty;

    [ComponentModel::DataAnnotations.Display(Name = "دسترسی")]
    public PageVisibility Visibility { get; set; }

    /// <summary>
    /// StringLength skips null, so an empty field passes; a supplied value must be 8 to 128
    /// characters, and a 5-character password fails.
    /// </summary>
    [ComponentModel::DataAnnotations.StringLength(128, MinimumLength = 8)]
    [ComponentModel::DataAnnotations.DataType(ComponentModel::DataAnnotations.DataType.Password)]
    [ComponentModel::DataAnnotations.Display(Name = "رمز عبور")]
    public string? Password { get; set; }

    public bool HasPassword { get; set; }

    [ComponentModel::DataAnnotations.Display(Name = "اجازه ثبت دیدگاه")]
    public bool AllowComments { get; set; }

    [ComponentModel::DataAnnotations.Display(Name = "تصویر شاخص")]
    public Guid? FeaturedMediaId { get; set; }

    [ComponentModel::DataAnnotations.Display(Name = "نویسنده")]
    public Guid AuthorId { get; set; }

    public bool RemoveFeaturedMedia { get; set; }

    [ComponentModel::DataAnnotations.Display(Name = "بوم خالی (بدون سربرگ و پاصفحهٔ قالب)")]
    public bool UseBlankCanvas { get; set; }

    [ComponentModel::DataAnnotations.Display(Name = "CSS اختصاصی برگه")]
    public string? CustomCss { get; set; }

    [ComponentModel::DataAnnotations.Display(Name = "JS اختصاصی برگه")]
    public string? CustomJs { get; set; }

    [ComponentModel::DataAnnotations.Display(Name = "سربرگ این برگه")]
    public SiteLayoutPartMode HeaderMode { get; set; }

    public Guid? HeaderPartId { get; set; }

    [ComponentModel::DataAnnotations.Display(Name = "پاصفحهٔ این برگه")]
    public SiteLayoutPartMode FooterMode { get; set; }

    public Guid? FooterPartId { get; set; }

    /// <summary>
    /// Status is the stored state shown to the user and is never validated; the form's choice
    /// arrives in RequestedStatus, which IsPublished does not read.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public PageStatus Status { get; set; }

    /// <summary>
    /// EnumDataType rejects any posted number that is not a defined PageStatus value.
    /// </summary>
    [ComponentModel::DataAnnotations.EnumDataType(typeof(PageStatus))]
    [ComponentModel::DataAnnotations.Display(Name = "وضعیت")]
    public PageStatus RequestedStatus { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public string? FeaturedMediaUrl { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public string? FeaturedMediaAlt { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public string AuthorDisplayName { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public bool CanAssignAuthor { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public bool CanPublish { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public bool CanEditCustomJs { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public bool CanUseBuilder { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public bool UsesBuilder { get; set; }

    /// <summary>
    /// PublicPath, PreviewPath and UrlPrefix default to "/" so the view never receives null when
    /// the server leaves them unset.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public string PublicPath { get; set; } = "/";

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public string PreviewPath { get; set; } = "/";

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public bool TranslationExists { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public string UrlPrefix { get; set; } = "/";

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public DateTimeOffset? CreatedOnUtc { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public DateTimeOffset? ModifiedOnUtc { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public DateTimeOffset? PublishedOnUtc { get; set; }

    /// <summary>
    /// Raw local date-time text from the form, capped at 32 characters; ScheduledForUtc is a
    /// separate value that is never bound from validation.
    /// </summary>
    [ComponentModel::DataAnnotations.StringLength(32)]
    [ComponentModel::DataAnnotations.Display(Name = "زمان انتشار")]
    public string? ScheduledAtLocal { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public DateTimeOffset? ScheduledForUtc { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public int RevisionCount { get; set; }

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public PageAutosaveNotice? Autosave { get; set; }

    /// <summary>
    /// True only while Id is Guid.Empty, as on a freshly constructed model.
    /// </summary>
    public bool IsNew => Id == Guid.Empty;

    public bool IsPublished => Status == PageStatus.Published;

    /// <summary>
    /// Maps empty identifiers to null: with an empty Id and TranslationId t, it yields (null, t,
    /// "page", EditCulture, true). An empty TranslationId also becomes null, so panels never
    /// receive Guid.Empty.
    /// </summary>
    public PostEditorPanelContext CreatePanelContext()
    {
        var isNew = IsNew;
        return new PostEditorPanelContext(
            isNew ? null : Id,
            TranslationId == Guid.Empty ? null : TranslationId,
            "page",
            EditCulture,
            isNew);
    }

    public SeoEditorModel Seo { get; set; } = new();

    /// <summary>
    /// BindNever keeps the form from populating this list, so the server must fill it before
    /// rendering.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelBinding.BindNever]
    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public IReadOnlyList<SiteLayoutPartOption> LayoutParts { get; set; } = [];

    /// <summary>
    /// Bound and validated from the post, unlike the layout part options above.
    /// </summary>
    public List<PageCustomFieldModel> CustomFields { get; set; } = [];

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public IReadOnlyList<PostEditorPanelDescriptor> MainPanels { get; set; } = [];

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public IReadOnlyList<PostEditorPanelDescriptor> SidebarPanels { get; set; } = [];

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public IReadOnlyList<UserDirectoryEntry> Authors { get; set; } = [];

    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public IReadOnlyList<PageTranslationTab> Languages { get; set; } = [];

    /// <summary>
    /// Defaults to 60 seconds unless the server sets another interval.
    /// </summary>
    [Microsoft.AspNetCore.Mvc.ModelBinding.Validation.ValidateNever]
    public int AutosaveIntervalSeconds { get; set; } = 60;
}
