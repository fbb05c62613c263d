/*
 * Tests the admin media library end to end. Files are uploaded, foldered, renamed, moved and
 * removed through the connector endpoint the admin page posts to, and the database records and
 * public URLs must follow each change. A second test swaps in a layout with a second volume where
 * removal is refused. A third writes files straight to disk and lets MediaLibrarySynchronizer
 * reconcile them into folder records. Command carries every connector call with the page's
 * antiforgery token, and Png makes small real images whose sizes the assertions check.
 */
using System.Net;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Media.Domain;
using Zenvavel.Platform.Features.Media.Services;

namespace Zenvavel.Tests.Jobs;

public sealed class MediaLibraryJobTests
{
    [Fact]
    public async Task Library_uploads_refuses_a_type_makes_renames_moves_and_removes_with_the_records_following()
    {
        await using var platform = new PlatformServices();
        await platform.SignInAsync("librarian", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("librarian");
        Assert.Contains("media-library", await browser.GetStringAsync("/admin/media"));
        // The token is read from the library page once and reused for every command in the test.
        var token = await browser.TokenAsync("/admin/media");

        // The first open, with init and tree, returns the root folder's hash, the target for the
        // upload and the new folder.
        var root = (await Command(browser, token, new() { ["cmd"] = "open", ["init"] = "1", ["tree"] = "1" })).GetProperty("cwd").GetProperty("hash").GetString()!;
        // Of four uploads only the two real PNGs are added: notes.txt is refused by its type, and
        // fake.png, text under a .png name, is refused too, so the check looks at content and not
        // only at the extension.
        var upload = await Command(browser, token, new() { ["cmd"] = "upload", ["target"] = root },
            ("a.png", Png(4, 3)), ("b.png", Png(6, 2)), ("notes.txt", "plain text"u8.ToArray()), ("fake.png", "plain text"u8.ToArray()));
        Assert.Equal(["a.png", "b.png"], upload.GetProperty("added").EnumerateArray().Select(file => file.GetProperty("name").GetString()));
        // Warnings come as a flat list of error code and file name, one pair per refused file, in
        // upload order.
        Assert.Equal(["errUploadMime", "notes.txt", "errUploadMime", "fake.png"], upload.GetProperty("warning").EnumerateArray().Select(item => item.GetString()));
        var a = upload.GetProperty("added")[0].GetProperty("hash").GetString()!;
        var b = upload.GetProperty("added")[1].GetProperty("hash").GetString()!;

        var folder = (await Command(browser, token, new() { ["cmd"] = "mkdir", ["target"] = root, ["name"] = "albums" })).GetProperty("added")[0].GetProperty("hash").GetString()!;
        // Rename answers with the folder under a new hash, so the variable is replaced before
        // paste uses it as the destination.
        folder = (await Command(browser, token, new() { ["cmd"] = "rename", ["target"] = folder, ["name"] = "photos" })).GetProperty("added")[0].GetProperty("hash").GetString()!;
        // cut=1 makes the paste a move of a.png into the folder rather than a copy, so its record
        // must change folder and storage name.
        await Command(browser, token, new() { ["cmd"] = "paste", ["dst"] = folder, ["targets[]"] = a, ["cut"] = "1" });
        Assert.Equal([b], (await Command(browser, token, new() { ["cmd"] = "rm", ["targets[]"] = b })).GetProperty("removed").EnumerateArray().Select(hash => hash.GetString()));

        MediaFile file;
        await using (var scope = platform.Scope())
        {
            var db = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
            // Only a.png may have a record left; its storage name now carries the renamed folder's
            // path, and its width is the 4 passed to Png(4, 3).
            file = Assert.Single(await db.Set<MediaFile>().ToListAsync());
            Assert.Equal(("a.png", "photos/a.png", "image/png", 4), (file.FileName, file.StorageName, file.ContentType, file.Width));
            Assert.Equal("photos", (await db.Set<MediaFolder>().SingleAsync(item => item.Id == file.FolderId)).StoragePath);
            Assert.Equal(HttpStatusCode.OK, (await browser.Client.GetAsync($"/media/{file.Id}/a.png")).StatusCode);
        }

        // The file is also served by its library path with the PNG type, while the removed b.png
        // at the root path answers 404.
        Assert.Equal("image/png", (await browser.Client.GetAsync("/media/library/photos/a.png")).Content.Headers.ContentType?.MediaType);
        Assert.Equal(HttpStatusCode.NotFound, (await browser.Client.GetAsync("/media/library/b.png")).StatusCode);
        // The entry at index 1 of the folder listing is taken as the moved file; its url must use
        // the id-based form, not the library path.
        var moved = (await Command(browser, token, new() { ["cmd"] = "open", ["target"] = folder })).GetProperty("files")[1];
        Assert.Equal($"/media/{file.Id}/a.png", moved.GetProperty("url").GetString());
        var thumbnail = await browser.Client.GetAsync("/admin/media/elfinder/thumb/" + moved.GetProperty("hash").GetString());
        Assert.Equal("image/png", thumbnail.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task A_volume_the_author_may_not_change_refuses_removal_before_anything_is_touched()
    {
        // The replacement layout is registered when the platform is built, so every scope in this
        // test sees the two volumes it declares.
        await using var platform = new PlatformServices(services => services.Replace(ServiceDescriptor.Scoped<IMediaLibraryLayout, ProtectedArchiveLayout>()));
        await platform.SignInAsync("librarian", "SuperAdmin");
        using var browser = new Browser(platform);
        await browser.SignInAsync("librarian");
        var token = await browser.TokenAsync("/admin/media");
        var open = await Command(browser, token, new() { ["cmd"] = "open", ["init"] = "1", ["tree"] = "1" });
        await Command(browser, token, new() { ["cmd"] = "upload", ["target"] = open.GetProperty("cwd").GetProperty("hash").GetString()! }, ("kept.png", Png(3, 3)));
        // v2_ opens the second volume, and its entry at index 1 is the file uploaded through the
        // first one.
        var archived = (await Command(browser, token, new() { ["cmd"] = "open", ["target"] = "v2_" })).GetProperty("files")[1].GetProperty("hash").GetString()!;

        var refused = await Command(browser, token, new() { ["cmd"] = "rm", ["targets[]"] = archived });

        // The refusal must quote the second volume's name as ProtectedArchiveLayout gives it, and
        // the file must still be served afterwards, showing that nothing was deleted before the
        // refusal.
        Assert.Contains("«بایگانی»", refused.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.OK, (await browser.Client.GetAsync("/media/library/kept.png")).StatusCode);
    }

    [Fact]
    public async Task A_file_put_two_folders_deep_on_disk_gets_both_folders_nested_in_the_library()
    {
        await using var platform = new PlatformServices();
        await using var scope = platform.Scope();
        var synchronizer = scope.ServiceProvider.GetRequiredService<MediaLibrarySynchronizer>();
        // The folders and the file are written straight under the synchronizer's root, outside the
        // library, so only ReconcileAsync can create their records.
        Directory.CreateDirectory(Path.Combine(synchronizer.RootPath, "events", "2024"));
        await File.WriteAllBytesAsync(Path.Combine(synchronizer.RootPath, "events", "2024", "hall.png"), Png(5, 5));

        await synchronizer.ReconcileAsync();

        var db = scope.ServiceProvider.GetRequiredService<PlatformDbContext>();
        var folders = await db.Set<MediaFolder>().ToDictionaryAsync(folder => folder.Id);
        // The 2024 folder must not sit at the root: its parent has to be an events record whose
        // storage path equals its name, and the only file must belong to 2024.
        var year = Assert.Single(folders.Values, folder => folder.Name == "2024");
        Assert.NotNull(year.ParentId);
        Assert.Equal(("events", "events"), (folders[year.ParentId.Value].Name, folders[year.ParentId.Value].StoragePath));
        Assert.Equal(year.Id, (await db.Set<MediaFile>().SingleAsync()).FolderId);
    }

    /// <summary>Posts one connector command as the page's script does, with the page's antiforgery token.</summary>
    private static async Task<JsonElement> Command(Browser browser, string token, Dictionary<string, string> fields, params (string Name, byte[] Content)[] files)
    {
        // Each field becomes a plain form part and each file an upload[] part that carries its
        // file name.
        using var body = new MultipartFormDataContent();
        foreach (var field in fields)
        {
            body.Add(new StringContent(field.Value), field.Key);
        }

        foreach (var file in files)
        {
            body.Add(new ByteArrayContent(file.Content), "upload[]", file.Name);
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, "/admin/media/elfinder/connector") { Content = body };
        request.Headers.Add("RequestVerificationToken", token);
        using var answer = await browser.Client.SendAsync(request);
        Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
        // Any status other than 200 fails the test; the cloned root stays valid apart from the
        // parsed document.
        return JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    private static byte[] Png(int width, int height)
    {
        // The green channel follows the width, so the images differ: Png(4, 3) has green 40 and
        // Png(6, 2) green 60; the byte cast wraps for widths above 25.
        using var image = new Image<Rgba32>(width, height, new Rgba32(200, (byte)(width * 10), 40));
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>The site's own library, and the same folder shown a second time as an archive no author may change.</summary>
    private sealed class ProtectedArchiveLayout(ISiteContext site) : IMediaLibraryLayout
    {
        public ValueTask<IReadOnlyList<MediaLibraryVolume>> GetVolumesAsync(CancellationToken cancellationToken = default)
            => ValueTask.FromResult<IReadOnlyList<MediaLibraryVolume>>(
                [new(site.SiteId, "رسانه‌ها", string.Empty, true, true), new(site.SiteId, "بایگانی", "archive", false, false)]);

        /// <summary>
        /// Both lookups answer null for every owner site and every id, so nothing resolves outside
        /// the two volumes above.
        /// </summary>
        public string? StorageRootOf(int ownerSiteId) => null;

        public ValueTask<MediaFileLocation?> LocateElsewhereAsync(Guid id, CancellationToken cancellationToken = default)
            => ValueTask.FromResult<MediaFileLocation?>(null);
    }
}
