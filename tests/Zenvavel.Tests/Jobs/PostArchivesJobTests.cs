/*
 * Drives the public post archives over HTTP through the test platform. The first test seeds
 * thirteen untyped stories, a news post filed under a new category term, a blog post and a draft,
 * then checks paging, search, the term archive, the blog type archive and the news feeds. The
 * second checks that a post written in another culture links from that culture's archive to a page
 * that opens. Seeding runs in a signed-in scope that is disposed before any request. Pages are
 * fetched through GetAsync, which fails the test on any status but 200.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Posts.Models;
using Zenvavel.Platform.Features.Posts.Services;
using Zenvavel.Platform.Features.Taxonomy.Domain;
using Zenvavel.Platform.Features.Taxonomy.Models;
using Zenvavel.Platform.Features.Taxonomy.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class PostArchivesJobTests
{
    [Fact]
    public async Task Archives_page_and_search_the_published_posts_a_term_archive_lists_its_posts_and_each_type_has_its_feed()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("writer", "SuperAdmin");
        await using (var scope = platform.Scope(admin))
        {
            Assert.True((await scope.ServiceProvider.GetRequiredService<TermAdminService>().CreateAsync("category", new TermEditModel { Name = "Science", Slug = "science" })).IsSuccess);
            // CreateAsync's result is only checked for success, so the new term's id is read back
            // from its translation by the slug just given.
            var science = await scope.ServiceProvider.GetRequiredService<PlatformDbContext>().Set<TermTranslation>()
                .Where(translation => translation.Slug == "science").Select(translation => translation.TermId).SingleAsync();
            var posts = scope.ServiceProvider.GetRequiredService<PostEditorService>();
            // Titles are zero-padded ("Story 01" to "Story 13") so no title is a substring of
            // another. With "Story 1" the Contains counts below would also match "Story 10" to
            // "Story 13".
            for (var number = 1; number <= 13; number++)
            {
                Assert.True((await posts.CreateAsync(new PostEditorModel { Title = $"Story {number:00}", Body = "<p>x</p>" }, PostSaveIntents.Publish)).IsSuccess);
            }

            Assert.True((await posts.CreateAsync(new PostEditorModel
            {
                Title = "Comet news", Body = "<p>x</p>", PostType = "news",
                Taxonomies = [new PostTaxonomyEditorModel { SystemName = "category", SelectedTermIds = [science] }],
            }, PostSaveIntents.Publish)).IsSuccess);
            Assert.True((await posts.CreateAsync(new PostEditorModel { Title = "Blog note", Body = "<p>x</p>", PostType = "blog" }, PostSaveIntents.Publish)).IsSuccess);
            Assert.True((await posts.CreateAsync(new PostEditorModel { Title = "Hidden draft", Body = "<p>x</p>" }, PostSaveIntents.SaveDraft)).IsSuccess);
        }

        var first = await GetAsync(platform, "/posts");
        var second = await GetAsync(platform, "/posts?page=2");
        // These are the fifteen published titles: the thirteen stories plus the news and blog
        // posts, which the all-posts archive lists alongside the untyped ones.
        var listed = Enumerable.Range(1, 13).Select(number => $"Story {number:00}").Append("Comet news").Append("Blog note").ToList();
        Assert.Contains("<title>همه مطالب", WebUtility.HtmlDecode(first));
        // Twelve titles on the first page and the remaining three on the second pin a page size of
        // twelve: 15 = 12 + 3.
        Assert.Equal(12, listed.Count(first.Contains));
        Assert.Equal(3, listed.Count(second.Contains));
        Assert.DoesNotContain("Hidden draft", first + second);
        // Fifteen posts fill only two pages, so page three must answer 404. The raw client is used
        // because GetAsync would fail on that status.
        using (var past = await platform.Client.GetAsync("/posts?page=3"))
        {
            Assert.Equal(HttpStatusCode.NotFound, past.StatusCode);
        }

        // The lowercase query still finds "Comet news", and an untyped story is absent, so the
        // search filters rather than listing everything.
        var found = await GetAsync(platform, "/posts?s=comet");
        Assert.Contains("Comet news", found);
        Assert.DoesNotContain("Story 01", found);

        var category = await GetAsync(platform, "/category/science");
        Assert.Contains("Comet news", category);
        Assert.DoesNotContain("Blog note", category);

        var blog = await GetAsync(platform, "/blog");
        Assert.Contains("Blog note", blog);
        Assert.DoesNotContain("Comet news", blog);

        // The empty suffix requests the bare feed address. Each of the four formats must carry the
        // news-type post and not the blog one.
        foreach (var format in new[] { "", "/rss", "/atom", "/json" })
        {
            var feed = await GetAsync(platform, "/news/feed" + format);
            Assert.Contains("Comet news", feed);
            Assert.DoesNotContain("Blog note", feed);
        }
    }

    [Fact]
    public async Task A_post_listed_in_another_language_archive_links_to_its_page_in_that_language()
    {
        await using var platform = new PlatformServices();
        var admin = await platform.SignInAsync("writer", "SuperAdmin");
        await using (var scope = platform.Scope(admin))
        {
            Assert.True((await scope.ServiceProvider.GetRequiredService<PostEditorService>().CreateAsync(new PostEditorModel
            {
                Title = "Moon landing", Slug = "moon-landing", Body = "<p>x</p>", EditCulture = "en-US",
            }, PostSaveIntents.Publish)).IsSuccess);
        }

        var archive = await GetAsync(platform, "/en-US/posts");
        // The link is taken from the archive's markup rather than built here, so the test follows
        // whatever address the archive emits for the post's culture.
        var link = Regex.Match(archive, "<h2><a href=\"([^\"]+)\">Moon landing</a></h2>");
        Assert.True(link.Success, archive);
        // The href is HTML-decoded first because attribute values may carry encoded characters
        // such as &amp;.
        Assert.Contains("Moon landing", await GetAsync(platform, WebUtility.HtmlDecode(link.Groups[1].Value)));
    }

    private static async Task<string> GetAsync(PlatformServices platform, string path)
    {
        using var answer = await platform.Client.GetAsync(path);
        var body = await answer.Content.ReadAsStringAsync();
        // The message carries the path, numeric status and body, so a failure shows what the
        // server answered.
        Assert.True(answer.StatusCode == HttpStatusCode.OK, $"{path}: {(int)answer.StatusCode} {body}");
        return body;
    }
}
