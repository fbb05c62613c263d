/*
 * Checks through a signed-in Browser that panel pages render in the full admin layout with the
 * admin sidebar, that the /my area shows only its own menu, and that the translations page lists,
 * saves and exports an override.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace Zenvavel.Tests.Jobs;

public sealed class AdminFrameJobTests
{
    [Fact]
    public async Task Panel_pages_render_inside_the_admin_layout_with_the_current_panels_menu()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("boss", "SuperAdmin");
        await platform.SignInAsync("member", "Member");
        using var admin = new Browser(platform);
        await admin.SignInAsync("boss");

        // Each page must be a whole HTML document with an admin sidebar entry and no
        // zenvavel-guide element.
        foreach (var path in new[] { "/admin/forms", "/admin/plugins", "/admin/themes", "/admin/media/toolchain", "/admin/blocks", "/admin/builder" })
        {
            var page = await admin.GetStringAsync(path);
            Assert.Contains("<html", page);
            Assert.Contains("id=\"sidebar-admin-", page);
            Assert.DoesNotContain("<zenvavel-guide", page);
        }

        // Even for a SuperAdmin, /my carries the my-panel sidebar and none of the admin one.
        var mine = await admin.GetStringAsync("/my");
        Assert.Contains("id=\"sidebar-my-my-dashboard\"", mine);
        Assert.DoesNotContain("sidebar-admin-", mine);

        using var member = new Browser(platform);
        await member.SignInAsync("member");
        var memberPage = await member.GetStringAsync("/my");
        Assert.Contains("id=\"sidebar-my-my-dashboard\"", memberPage);
        Assert.DoesNotContain("sidebar-admin-", memberPage);
    }

    [Fact]
    public async Task The_translations_page_lists_phrases_saves_a_translation_and_exports_it()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("boss", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("boss");

        var list = await browser.GetStringAsync("/admin/translations?culture=en-US&q=forms.honeypot_label");
        // The phrase's id is the GUID inside its values[...] field name, which the save form posts
        // back as its key.
        var id = Regex.Match(list, "name=\"values\\[([0-9a-f-]+)\\]\"").Groups[1].Value;
        Assert.NotEmpty(id);
        // Their actions tell a refusal only to the admin layout's script, so both forms are posted by it.
        Assert.Equal(2, Regex.Matches(list, "action=\"/admin/translations/(save-many|import)\" data-ajax>").Count);

        // The token is taken from the list page, because save-many has no page of its own.
        using var saved = await browser.PostFormAsync("/admin/translations/save-many",
            new() { ["culture"] = "en-US", [$"values[{id}]"] = "Keep this blank" }, "/admin/translations");
        Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
        // The overridden filter must now show the saved text, and the export must carry it under
        // the phrase key.
        Assert.Contains(">Keep this blank</textarea>", await browser.GetStringAsync("/admin/translations?culture=en-US&status=overridden"));
        Assert.Contains("\"forms.honeypot_label\": \"Keep this blank\"", await browser.GetStringAsync("/admin/translations/export?culture=en-US"));
    }
}
