using System.ComponentModel.DataAnnotations;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Core.Workflows;

namespace Zenvavel.Platform.Features.Forms.Workflow;

/// <summary>
///     Settings of the workflow step that shows a designer-built form to a visitor, optionally saves what they submit,
///     and offers the submitted values back to the rest of the workflow as variables.
/// </summary>
public sealed class FormSettings
{
    [Display(Name = "فرم")]
    [WorkflowField(WorkflowFieldKind.FormPicker, Order = 10, Help = "فرمی که در فرم‌ساز ساخته‌اید.")]
    [Required]
    public Guid FormId { get; set; }

    [Display(Name = "عنوان مرحله")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 20, Help = "بالای فرم نمایش داده می‌شود.")]
    [StringLength(200)]
    public string? Title { get; set; }

    /// <summary>
    /// Empty means the form's own button text is used.
    /// </summary>
    [Display(Name = "متن دکمه")]
    [WorkflowField(WorkflowFieldKind.Text, Order = 30, Help = "خالی بگذارید تا از تنظیمات خود فرم استفاده شود.")]
    [StringLength(100)]
    public string? SubmitLabel { get; set; }

    /// <summary>
    /// Submitted values are stored under this prefix; with form, a field named mobile becomes
    /// form.mobile.
    /// </summary>
    [Display(Name = "پیشوند متغیرها")]
    [WorkflowField(WorkflowFieldKind.VariableName, Order = 40,
        Help = "مقادیر فرم زیر این نام ذخیره می‌شوند؛ مثلاً form تا به form.mobile دسترسی داشته باشید.")]
    [StringLength(64)]
    public string? VariablePrefix { get; set; } = "form";

    /// <summary>
    /// When false, values are kept only in the workflow run and no submission row is written.
    /// </summary>
    [Display(Name = "ثبت در صندوق ورودی فرم‌ها")]
    [WorkflowField(WorkflowFieldKind.Boolean, Order = 50, Help = "علاوه بر ذخیره در اجرا، یک ردیف هم در «ارسال‌های فرم» ثبت می‌شود.")]
    public bool StoreSubmission { get; set; }

    /// <summary>
    /// On by default, so a run variable whose name matches a field fills that field in advance.
    /// </summary>
    [Display(Name = "پرکردن خودکار از اجرا")]
    [WorkflowField(WorkflowFieldKind.Boolean, Order = 60,
        Help = "اگر متغیری هم‌نام یک فیلد وجود داشته باشد، آن فیلد از قبل پر می‌شود.")]
    public bool PrefillFromRun { get; set; } = true;
}
