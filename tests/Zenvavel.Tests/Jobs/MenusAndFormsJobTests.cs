/*
 * Tests menus and forms through their admin and render services, each test in one scope bound to a
 * signed-in admin. The menu tests save a tree with SaveTreeAsync and read it back with
 * MenuRenderService, checking that page and category items resolve to public URLs and that a
 * script link is dropped. The form test designs a form with FormAdminService, submits answers
 * through FormSubmissionService, exports them with FormSubmissionQueryService and finally reads
 * the admin list through a browser. Stored answers therefore pass through every step from
 * submission to display.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Models;
using Zenvavel.Platform.Features.Forms.Services;
using Zenvavel.Platform.Features.Menus.Models;
using Zenvavel.Platform.Features.Menus.Services;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Services;
using Zenvavel.Platform.Features.Taxonomy.Domain;
using Zenvavel.Platform.Features.Taxonomy.Models;
using Zenvavel.Platform.Features.Taxonomy.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class MenusAndFormsJobTests
{
    [Fact]
    public async Task A_saved_menu_renders_its_tree_with_page_links_resolved_and_unsafe_links_left_out()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        await using var scope = platform.Scope(admin);
        // The page is created published with slug about, which the resolved child link below must
        // match.
        var page = await scope.ServiceProvider.GetRequiredService<PageService>()
            .CreateAsync(new PageEditorModel { Title = "About", Slug = "about", Body = "<p>x</p>" }, PageSaveIntents.Publish);
        var menus = scope.ServiceProvider.GetRequiredService<MenuAdminService>();
        var menu = await menus.CreateMenuAsync(new MenuCreateModel { Name = "Main", SystemName = "main" });
        // A second menu whose system name differs only in case is refused with menu.duplicate, so
        // system names are compared without regard to case.
        Assert.Equal("menu.duplicate", (await menus.CreateMenuAsync(new MenuCreateModel { Name = "Main again", SystemName = "MAIN" })).Error.Code);

        var saved = await menus.SaveTreeAsync(menu.Value, null, new MenuTreeSaveRequest
        {
            Items =
            [
                new MenuTreeNodeInput
                {
                    // The parent carries a plain URL, while its child refers to the page by id
                    // alone, so the render must derive /about from the page.
                    Label = "Company", Url = "/company",
                    Children = [new MenuTreeNodeInput { SourceType = "page", ObjectId = page.Value, Label = "About us" }],
                },
                new MenuTreeNodeInput { Label = "Trap", Url = "javascript:alert(1)" },
            ],
        });
        Assert.True(saved.IsSuccess);

        var tree = await scope.ServiceProvider.GetRequiredService<MenuRenderService>().GetBySystemNameAsync("main");
        var company = tree[0];
        Assert.Equal(("Company", "/company"), (company.Label, company.Url));
        var child = Assert.Single(company.Children);
        Assert.Equal(("About us", "/about"), (child.Label, child.Url));
        // Only top-level nodes are searched here, which is where the script item was placed.
        Assert.DoesNotContain(tree, node => node.Url?.Contains("javascript", StringComparison.OrdinalIgnoreCase) == true);
    }

    [Fact]
    public async Task Page_links_saved_with_differing_source_type_case_all_resolve_in_the_menu_and_its_builder()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        await using var scope = platform.Scope(admin);
        var pages = scope.ServiceProvider.GetRequiredService<PageService>();
        var about = await pages.CreateAsync(new PageEditorModel { Title = "About", Slug = "about", Body = "<p>x</p>" }, PageSaveIntents.Publish);
        var contact = await pages.CreateAsync(new PageEditorModel { Title = "Contact", Slug = "contact", Body = "<p>x</p>" }, PageSaveIntents.Publish);
        var menus = scope.ServiceProvider.GetRequiredService<MenuAdminService>();
        var menu = await menus.CreateMenuAsync(new MenuCreateModel { Name = "Main", SystemName = "main" });

        // The second item spells its source type Page; both items must resolve, in the nodes
        // SaveTreeAsync returns and in the rendered tree.
        var saved = await menus.SaveTreeAsync(menu.Value, null, new MenuTreeSaveRequest
        {
            Items =
            [
                new MenuTreeNodeInput { SourceType = "page", ObjectId = about.Value, Label = "About us" },
                new MenuTreeNodeInput { SourceType = "Page", ObjectId = contact.Value, Label = "Write to us" },
            ],
        });

        // SaveTreeAsync hands back the saved nodes with URLs already resolved, in the order they
        // were given.
        Assert.Equal(["/about", "/contact"], saved.Value.Select(node => node.Url));
        var tree = await scope.ServiceProvider.GetRequiredService<MenuRenderService>().GetBySystemNameAsync("main");
        Assert.Equal([("About us", "/about"), ("Write to us", "/contact")], tree.Select(node => (node.Label, node.Url)));
    }

    [Fact]
    public async Task A_menu_item_that_points_at_a_category_links_to_the_site_rooted_category_page()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        await using var scope = platform.Scope(admin);
        Assert.True((await scope.ServiceProvider.GetRequiredService<TermAdminService>().CreateAsync("category", new TermEditModel { Name = "Books", Slug = "books" })).IsSuccess);
        // The term id is looked up through its translation's slug, since the create call is only
        // checked for success.
        var books = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<TermTranslation>()
            .Where(translation => translation.Slug == "books").Select(translation => translation.TermId).SingleAsync();
        var menus = scope.ServiceProvider.GetRequiredService<MenuAdminService>();
        var menu = await menus.CreateMenuAsync(new MenuCreateModel { Name = "Main", SystemName = "main" });
        // term:category names the taxonomy after the colon, and the rendered URL is expected as
        // /category/books, rooted at the site.
        Assert.True((await menus.SaveTreeAsync(menu.Value, null, new MenuTreeSaveRequest
        {
            Items = [new MenuTreeNodeInput { SourceType = "term:category", ObjectId = books, Label = "Books" }],
        })).IsSuccess);

        var item = Assert.Single(await scope.ServiceProvider.GetRequiredService<MenuRenderService>().GetBySystemNameAsync("main"));
        Assert.Equal(("Books", "/category/books"), (item.Label, item.Url));
    }

    [Fact]
    public async Task A_form_takes_a_valid_submission_refuses_missing_or_malformed_answers_and_exports_them_as_safe_csv()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        await using var scope = platform.Scope(admin);
        var form = await scope.ServiceProvider.GetRequiredService<FormAdminService>().CreateAsync(new FormDesignRequest
        {
            Name = "Contact",
            SuccessMessage = "Thanks",
            Fields =
            [
                new FormFieldSchema { Name = "fullName", Label = "Name", Type = FormFieldTypes.Text, Required = true },
                new FormFieldSchema { Name = "email", Label = "Email", Type = FormFieldTypes.Email },
                new FormFieldSchema { Name = "cv", Label = "CV", Type = FormFieldTypes.File },
            ],
        });
        Assert.True(form.IsSuccess);

        var submissions = scope.ServiceProvider.GetRequiredService<FormSubmissionService>();
        // Every submission uses the same client address, agent and page path, so only the answers
        // vary between calls.
        Task<FormSubmitResult> Submit(Dictionary<string, string> values) => submissions.SubmitAsync(form.Value, values, "127.0.0.1", "tests", "/contact");
        // The name begins with = so the export must neutralise it as a spreadsheet formula; the
        // submission itself is still accepted.
        Assert.True((await Submit(new() { ["fullName"] = "=HYPERLINK(\"x\")", ["email"] = "ali@example.com" })).Success);
        // The required name is left out, so the failure carries an error keyed by that field.
        var missing = await Submit(new() { ["email"] = "ali@example.com" });
        Assert.False(missing.Success);
        Assert.True(missing.Errors!.ContainsKey("fullName"));
        // A malformed email gives an error under email even when the required name is present.
        Assert.True((await Submit(new() { ["fullName"] = "Ali", ["email"] = "not-an-address" })).Errors!.ContainsKey("email"));

        var export = await scope.ServiceProvider.GetRequiredService<FormSubmissionQueryService>().ExportCsvAsync(form.Value);
        var csv = Encoding.UTF8.GetString(export!.Value.Content);
        // The header row holds the field labels, not the field names.
        Assert.Contains("\"Name\",\"Email\"", csv);
        // The formula cell gets an apostrophe in front and its inner quotes doubled as CSV
        // requires: =HYPERLINK("x") is written as '=HYPERLINK(""x"").
        Assert.Contains("\"'=HYPERLINK(\"\"x\"\")\",\"ali@example.com\"", csv);
        // Exactly one data row follows the header, since the two refused submissions were not
        // stored.
        Assert.Single(csv.Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1));
        // The list shows the file column of a submission with no upload empty too, not its stored "[]".
        using var browser = new Browser(platform);
        await browser.SignInAsync("admin");
        Assert.DoesNotContain("[]", await browser.GetStringAsync($"/admin/forms/{form.Value}/submissions"));
    }
}
