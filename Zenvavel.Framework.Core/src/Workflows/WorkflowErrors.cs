/*
 * Defines the workflow errors that Results carry. Each pairs a stable dotted code with a
 * user-facing Persian message. The fixed errors are shared instances created once, and only the
 * unknown-kind error is built on each call.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Workflows;

public static class WorkflowErrors
{
    public static Error Concurrent { get; } = new("workflow.concurrent", "این ورک‌فلو هم‌زمان در جای دیگری تغییر کرده است؛ صفحه را تازه کنید.");

    public static Error DefinitionNotFound { get; } = new("workflow.not_found", "ورک‌فلو پیدا نشد.");

    public static Error VersionNotEditable { get; } = new("workflow.version_not_editable", "فقط پیش‌نویس قابل ویرایش یا انتشار است.");

    public static Error NotRunnable { get; } = new("workflow.not_runnable", "نمودار خطا دارد و قابل اجرا نیست؛ خطاها را برطرف کنید.");

    public static Error CannotDeleteActive { get; } = new("workflow.cannot_delete_active", "نسخهٔ فعال را نمی‌توان حذف کرد؛ ابتدا آن را غیرفعال کنید.");

    /// <summary>
    /// For example, KindUnknown("x") has code workflow.kind_unknown and x inside the guillemets of
    /// its message; a null kind puts nothing there.
    /// </summary>
    public static Error KindUnknown(string kind) => new("workflow.kind_unknown", "نوع ورک‌فلو «" + kind + "» شناخته نشد.");
}
