/*
 * Holds the ViewData key string named for breadcrumbs.
 */
namespace Zenvavel.Framework.Web.Ui;

public static class Breadcrumb
{
    public const string ViewDataKey = "Zenvavel.Breadcrumb";
}
