/*
 * Three placement styles for a guide button: inline, topbar or floating.
 */
namespace Zenvavel.Framework.Web.Guides;

public enum GuideButtonVariant
{
    Inline,
    Topbar,
    Floating
}
