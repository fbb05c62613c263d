/*
 * Form input for creating or editing a redirect rule; both paths are required and limited to 400
 * characters, and both flags default to true.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenvavel.Platform.Features.Seo.Models;

public sealed class SeoRedirectInput
{
    public Guid Id { get; set; }

    [Required]
    [StringLength(400)]
    [Display(Name = "مسیر مبدأ")]
    public string FromPath { get; set; } = string.Empty;

    [Required]
    [StringLength(400)]
    [Display(Name = "مسیر مقصد")]
    public string ToPath { get; set; } = string.Empty;

    [Display(Name = "انتقال دائمی 301")]
    public bool IsPermanent { get; set; } = true;

    [Display(Name = "حفظ Query String")]
    public bool PreserveQueryString { get; set; } = true;
}
