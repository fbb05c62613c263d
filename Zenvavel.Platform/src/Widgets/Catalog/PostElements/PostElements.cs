/*
 * Settings types for widgets that each show one part of a single chosen post: its title, its
 * excerpt or its full content. They all inherit a nullable post id and its cache tags from
 * SelectedPostSettings, so cached output is tagged with that post, or with a broad posts tag when
 * no post is picked. PostElementViewModel pairs any of these settings with the loaded post detail
 * for a view.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Zenvavel.Framework.Core.Widgets;

namespace Zenvavel.Platform.Features.Widgets.Catalog.PostElements;

public abstract class SelectedPostSettings : IWidgetCacheTags
{
    [Display(Name = "مطلب")]
    [WidgetField(WidgetFieldKind.SelectPost, Order = 10)]
    public Guid? PostId { get; set; }

    public virtual IReadOnlyList<string> GetCacheTags()
    {
        // With PostId set to a Guid g the tags are ["post:g"]; with PostId null the single tag is
        // "posts:all", so an unconfigured widget is tagged with all posts rather than none.
        return PostId is { } id ? [$"post:{id}"] : ["posts:all"];
    }
}

public sealed class PostTitleSettings : SelectedPostSettings
{
    [StringLength(80)]
    [Display(Name = "پیشوند")]
    [WidgetField(WidgetFieldKind.Text, Order = 20)]
    public string? Prefix { get; set; }

    [StringLength(80)]
    [Display(Name = "پسوند")]
    [WidgetField(WidgetFieldKind.Text, Order = 30)]
    public string? Suffix { get; set; }

    /// <summary>
    /// The pattern allows exactly the nine tag names offered in Options, so a value outside the
    /// dropdown fails validation.
    /// </summary>
    [RegularExpression("^(h1|h2|h3|h4|h5|h6|div|span|p)$")]
    [Display(Name = "تگ HTML")]
    [WidgetField(WidgetFieldKind.Select, Order = 40, Options = "h1:H1|h2:H2|h3:H3|h4:H4|h5:H5|h6:H6|div:DIV|span:SPAN|p:P")]
    public string HtmlTag { get; set; } = "h2";

    [Display(Name = "پیوند به مطلب")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 50)]
    public bool Link { get; set; }

    [RegularExpression("^(start|center|end)$")]
    [Display(Name = "چیدمان")]
    [WidgetField(WidgetFieldKind.Select, Order = 60, Options = "start:راست|center:وسط|end:چپ")]
    public string Alignment { get; set; } = "start";
}

public sealed class PostExcerptSettings : SelectedPostSettings
{
    /// <summary>
    /// Validation accepts 0 through 300; the default is 40.
    /// </summary>
    [Range(0, 300)]
    [Display(Name = "حداکثر واژه (صفر یعنی کامل)")]
    [WidgetField(WidgetFieldKind.Number, Order = 20)]
    public int MaxWords { get; set; } = 40;

    [Display(Name = "ادامه مطلب")]
    [WidgetField(WidgetFieldKind.Boolean, Order = 30)]
    public bool ShowReadMore { get; set; }

    [StringLength(80)]
    [Display(Name = "متن ادامه مطلب")]
    [WidgetField(WidgetFieldKind.Text, Order = 40)]
    public string ReadMoreText { get; set; } = "ادامه مطلب";
}

/// <summary>
/// The constraint limits the view model to settings derived from SelectedPostSettings, so every
/// view receives a PostId alongside the post.
/// </summary>
public sealed record PostElementViewModel<TSettings>(TSettings Settings, WidgetPostDetail Post) where TSettings : SelectedPostSettings;

/// <summary>
/// Has no options beyond the post choice and inherits its cache tags unchanged.
/// </summary>
public sealed class PostContentSettings : SelectedPostSettings;
