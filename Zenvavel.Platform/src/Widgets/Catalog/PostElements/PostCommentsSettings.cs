/*
 * Settings for the comments widget, carrying only the inherited selected-post settings.
 */
namespace Zenvavel.Platform.Features.Widgets.Catalog.PostElements;

public sealed class PostCommentsSettings : SelectedPostSettings;
