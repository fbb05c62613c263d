/*
 * An immutable breadcrumb entry: its display text and an optional link.
 */
namespace Zenvavel.Framework.Web.Ui;

public sealed record BreadcrumbItem(string Text, string? Url = null);
