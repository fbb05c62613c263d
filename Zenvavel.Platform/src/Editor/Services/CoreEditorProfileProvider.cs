/*
 * Defines three fixed editor presets, minimal, standard and full, each a descriptor naming its
 * plugins, toolbar strings and height limits. The iterator builds new descriptor objects every
 * time the sequence is enumerated, so enumerating it twice gives distinct instances.
 */
using System.Collections.Generic;

namespace Zenvavel.Platform.Features.Editor.Services;

using Zenvavel.Framework.Core.Editor;

/// <summary>Platform's bounded presets for the framework-owned TinyMCE integration.</summary>
internal sealed class CoreEditorProfileProvider : IEditorProfileProvider
{
    public IEnumerable<EditorProfileDescriptor> GetProfiles()
    {
        // Minimal explicitly turns off source view, media library and status bar. It is the only
        // preset that sets a MaxHeight and the only one with the autoresize plugin, which keeps
        // its height between 160 and 420.
        yield return new EditorProfileDescriptor
        {
            Name = "minimal",
            DisplayName = "ساده",
            Plugins = ["autolink", "autoresize", "directionality", "link", "lists", "wordcount"],
            Toolbar = ["bold italic underline | bullist numlist | link unlink | removeformat"],
            SourceView = false,
            MediaLibrary = false,
            StatusBar = false,
            MinHeight = 160,
            MaxHeight = 420
        };
        // Standard leaves SourceView, MediaLibrary and StatusBar at the descriptor's defaults and
        // splits its toolbar into two strings.
        yield return new EditorProfileDescriptor
        {
            Name = "standard",
            DisplayName = "استاندارد",
            Plugins = ["advlist", "anchor", "autolink", "charmap", "code", "directionality", "emoticons", "fullscreen", "help", "image", "importcss", "link", "lists", "media", "pagebreak", "preview", "quickbars", "searchreplace", "table", "visualblocks", "wordcount"],
            Toolbar = ["blocks | bold italic blockquote | bullist numlist | alignright aligncenter alignleft | link unlink | undo redo", "fontfamily fontsize | outdent indent | pastetext removeformat | charmap pagebreak | forecolor | table image media | rtl ltr | fullscreen help"],
            MinHeight = 340
        };
        // Full is the only preset that sets MenuBar. It has three toolbar strings and the largest
        // minimum height, 500.
        yield return new EditorProfileDescriptor
        {
            Name = "full",
            DisplayName = "کامل",
            MenuBar = ["file", "edit", "view", "insert", "format", "tools", "table", "help"],
            Plugins = ["accordion", "advlist", "anchor", "autolink", "autosave", "charmap", "code", "codesample", "directionality", "emoticons", "fullscreen", "help", "image", "importcss", "insertdatetime", "link", "lists", "media", "nonbreaking", "pagebreak", "preview", "quickbars", "searchreplace", "table", "visualblocks", "visualchars", "wordcount"],
            Toolbar = ["blocks styles | bold italic underline strikethrough | forecolor backcolor | alignright aligncenter alignleft alignjustify | bullist numlist | outdent indent | undo redo", "fontfamily fontsize lineheight | blockquote codesample code | link unlink anchor | image media table accordion | charmap emoticons hr pagebreak nonbreaking insertdatetime", "pastetext removeformat | searchreplace | rtl ltr | visualblocks visualchars | preview fullscreen restoredraft help"],
            MinHeight = 500
        };
    }
}
