/*
 * Runs end-to-end checks against a fresh in-process platform for each test. Each test signs in an
 * admin with the "SuperAdmin" role, writes content through services resolved from
 * platform.Scope(admin), then reads public URLs through platform.Client, so the assertions check
 * what a visitor receives rather than only what a service returned. Failures are checked by their
 * Error.Code string, so a renamed code breaks these tests.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Localization.Domain;
using Zenvavel.Platform.Features.Localization.Services;
using Zenvavel.Platform.Features.Pages.Models;
using Zenvavel.Platform.Features.Pages.Services;
using Zenvavel.Platform.Features.Posts.Domain;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Services;
using Zenvavel.Platform.Features.Seo.Models;
using Zenvavel.Platform.Features.Seo.Services;
using Zenvavel.Platform.Features.Taxonomy.Domain;
using Zenvavel.Platform.Features.Taxonomy.Models;
using Zenvavel.Platform.Features.Taxonomy.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class PostsTaxonomyAndSeoJobTests
{
    [Fact]
    public async Task A_published_post_is_in_the_feed_and_a_guest_comment_waits_for_moderation_unless_it_lacks_an_identity()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        Guid postId;
        await using (var scope = platform.Scope(admin))
        {
            var posts = scope.ServiceProvider.GetRequiredService<PostEditorService>();
            // created.Value is the new post's id. It is kept in postId so the comment calls can
            // use it after this scope is disposed.
            var created = await posts.CreateAsync(new PostEditorModel { Title = "Hello world", Slug = "hello-world", Body = "<p>First</p>" }, PostSaveIntents.Publish);
            Assert.True(created.IsSuccess);
            postId = created.Value;
            // The draft succeeds without a slug. Its title is the one that must be absent from the
            // public feed.
            Assert.True((await posts.CreateAsync(new PostEditorModel { Title = "Unfinished draft", Body = "<p>x</p>" }, PostSaveIntents.SaveDraft)).IsSuccess);
        }

        using var feed = await platform.Client.GetAsync("/feed");
        Assert.Equal(HttpStatusCode.OK, feed.StatusCode);
        var xml = await feed.Content.ReadAsStringAsync();
        Assert.Contains("Hello world", xml);
        Assert.DoesNotContain("Unfinished draft", xml);

        // Scope() is called without the admin, so the comments below are submitted with no
        // signed-in user.
        await using (var scope = platform.Scope())
        {
            var comments = scope.ServiceProvider.GetRequiredService<PostCommentService>();
            var guest = await comments.SubmitAsync("post", postId, new PostCommentInput { AuthorName = "Sara", AuthorEmail = "sara@example.com", Body = "Nice post" }, null, "127.0.0.1", "tests");
            Assert.Equal(PostCommentStatus.Pending, guest.Value.Status);
            // With only a Body and no author name or email, the comment is refused outright
            // instead of being queued as Pending.
            Assert.Equal("comment.identity_invalid", (await comments.SubmitAsync("post", postId, new PostCommentInput { Body = "Anonymous" }, null, "127.0.0.1", "tests")).Error.Code);
            // A freshly generated Guid names no existing post. The input that was valid above
            // therefore fails on the missing content.
            Assert.Equal("comment.content_not_found", (await comments.SubmitAsync("post", Guid.NewGuid(), new PostCommentInput { AuthorName = "Sara", AuthorEmail = "sara@example.com", Body = "Nice post" }, null, "127.0.0.1", "tests")).Error.Code);
        }
    }

    [Fact]
    public async Task A_term_keeps_its_slug_unique_and_its_feed_lists_only_the_posts_filed_under_it()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        await using var scope = platform.Scope(admin);
        var terms = scope.ServiceProvider.GetRequiredService<TermAdminService>();
        Assert.True((await terms.CreateAsync("category", new TermEditModel { Name = "News", Slug = "news" })).IsSuccess);
        // Only the slug repeats here, and that alone is enough for the request to be refused.
        Assert.Equal("term.slug_taken", (await terms.CreateAsync("category", new TermEditModel { Name = "News again", Slug = "news" })).Error.Code);
        // No Slug is given, and the unknown taxonomy system name is what decides the error code.
        Assert.Equal("taxonomy.not_found", (await terms.CreateAsync("no-such-taxonomy", new TermEditModel { Name = "X" })).Error.Code);

        // The term id is read from its translation row. SingleAsync would also throw if the
        // refused duplicate had left a second "news" slug behind.
        var news = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<TermTranslation>()
            .Where(translation => translation.Slug == "news").Select(translation => translation.TermId).SingleAsync();
        var posts = scope.ServiceProvider.GetRequiredService<PostEditorService>();
        // The post is filed by the taxonomy's system name plus the chosen term ids. The second
        // post has no taxonomies and is the negative case for the term feed.
        Assert.True((await posts.CreateAsync(new PostEditorModel
        {
            Title = "Filed story", Body = "<p>x</p>",
            Taxonomies = [new PostTaxonomyEditorModel { SystemName = "category", SelectedTermIds = [news] }],
        }, PostSaveIntents.Publish)).IsSuccess);
        Assert.True((await posts.CreateAsync(new PostEditorModel { Title = "Loose story", Body = "<p>x</p>" }, PostSaveIntents.Publish)).IsSuccess);

        // The term feed path is built from the taxonomy system name and the term slug.
        using var feed = await platform.Client.GetAsync("/category/news/feed");
        Assert.Equal(HttpStatusCode.OK, feed.StatusCode);
        var xml = await feed.Content.ReadAsStringAsync();
        Assert.Contains("Filed story", xml);
        Assert.DoesNotContain("Loose story", xml);
    }

    [Fact]
    public async Task Robots_names_the_sitemap_the_sitemap_lists_only_published_content_a_page_names_its_canonical_url_and_a_new_redirect_applies_at_once_but_never_loops()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        await using (var scope = platform.Scope(admin))
        {
            var pages = scope.ServiceProvider.GetRequiredService<PageService>();
            Assert.True((await pages.CreateAsync(new PageEditorModel { Title = "About", Slug = "about", Body = "<p>x</p>" }, PageSaveIntents.Publish)).IsSuccess);
            Assert.True((await pages.CreateAsync(new PageEditorModel { Title = "Draft", Slug = "secret-draft", Body = "<p>x</p>" }, PageSaveIntents.SaveDraft)).IsSuccess);
        }

        using var robots = await platform.Client.GetAsync("/robots.txt");
        Assert.Equal(HttpStatusCode.OK, robots.StatusCode);
        Assert.Contains("sitemap.xml", await robots.Content.ReadAsStringAsync(), StringComparison.OrdinalIgnoreCase);

        // The sitemap can be an index of child .xml sitemaps. Each child is fetched by its path
        // and appended to listed, so the asserts below search every level at once.
        var listed = await platform.Client.GetStringAsync("/sitemap.xml");
        // Matches is evaluated once on the top-level string, so appending to listed inside the
        // loop follows only one level of children.
        foreach (Match location in Regex.Matches(listed, "<loc>([^<]+\\.xml)</loc>"))
        {
            listed += await platform.Client.GetStringAsync(new Uri(location.Groups[1].Value).PathAndQuery);
        }

        Assert.Contains("/about</loc>", listed);
        Assert.DoesNotContain("secret-draft", listed);
        Assert.Contains($"<link rel=\"canonical\" href=\"{platform.Client.BaseAddress}about\"", await platform.Client.GetStringAsync("/about"));

        // Proving a 404 first shows that the later 301 comes from the redirect created below, with
        // nothing else done between the two requests.
        using (var before = await platform.Client.GetAsync("/old-about"))
        {
            Assert.Equal(HttpStatusCode.NotFound, before.StatusCode);
        }

        await using (var scope = platform.Scope(admin))
        {
            var redirects = scope.ServiceProvider.GetRequiredService<SeoRedirectService>();
            Assert.True((await redirects.CreateAsync(new SeoRedirectInput { FromPath = "/old-about", ToPath = "/about" })).IsSuccess);
            // /about is served by the published page, so it cannot become a redirect source.
            Assert.Equal("seo.redirect_live_route", (await redirects.CreateAsync(new SeoRedirectInput { FromPath = "/about", ToPath = "/old-about" })).Error.Code);
            Assert.True((await redirects.CreateAsync(new SeoRedirectInput { FromPath = "/old-a", ToPath = "/old-b" })).IsSuccess);
            // /old-a already points to /old-b, so adding /old-b to /old-a would close a two-step
            // loop and is refused.
            Assert.Equal("seo.redirect_cycle", (await redirects.CreateAsync(new SeoRedirectInput { FromPath = "/old-b", ToPath = "/old-a" })).Error.Code);
        }

        using var moved = await platform.Client.GetAsync("/old-about");
        Assert.Equal(HttpStatusCode.MovedPermanently, moved.StatusCode);
        // OriginalString shows the Location header is the relative path exactly as it was stored,
        // not an absolute URL.
        Assert.Equal("/about", moved.Headers.Location?.OriginalString);
    }

    [Fact]
    public async Task A_cached_sitemap_is_kept_per_culture_so_a_new_default_language_gets_its_own_urls()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("admin", "SuperAdmin");
        using var visitor = new Browser(platform);
        // A response that hands out the visitor cookie is not cached; later ones are.
        await visitor.GetStringAsync("/robots.txt");
        // Before the switch, the en-US archive URL carries a culture prefix. This response is also
        // the one that gets cached.
        Assert.Contains("/en-US/posts</loc>", await visitor.GetStringAsync("/sitemaps/post-archives-1.xml"));

        await using (var scope = platform.Scope(admin))
        {
            var english = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<Language>()
                .Where(language => language.Code == "en-US").Select(language => language.Id).SingleAsync();
            Assert.True((await scope.ServiceProvider.GetRequiredService<LanguageService>().SetDefaultAsync(english)).IsSuccess);
        }

        // The same visitor asks for the same URL. A cached body reused across the culture change
        // would still contain /en-US/posts, so the assertions show the listing follows the new
        // default, where fa-IR now carries the prefix.
        var listed = await visitor.GetStringAsync("/sitemaps/post-archives-1.xml");
        Assert.Contains("/fa-IR/posts</loc>", listed);
        Assert.DoesNotContain("/en-US/posts</loc>", listed);
    }
}
