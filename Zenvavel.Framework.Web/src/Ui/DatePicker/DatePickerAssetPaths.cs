/*
 * Date picker asset paths prefixed with the module name, so Script becomes
 * "Framework.Web:js/zenvavel-datepicker.js", plus a client package name.
 */
namespace Zenvavel.Framework.Web.Ui.DatePicker;

public static class DatePickerAssetPaths
{
    private const string Module = "Framework.Web:";

    public const string ClientPackage = "persian-date";
    public const string Script = $"{Module}js/zenvavel-datepicker.js";
    public const string Styles = $"{Module}css/zenvavel-datepicker.css";
}
