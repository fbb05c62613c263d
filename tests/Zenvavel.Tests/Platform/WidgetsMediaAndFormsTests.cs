/*
 * Media and forms tests. MediaService's upload inspection and storage name normalizing are checked
 * against a PNG generated in memory. Form submission retention is run through
 * FormRetentionHostedService on an EF Core in-memory database, with fakes for the site, the clock
 * and file storage. Files records each deleted name, so the test can tell which stored uploads
 * were removed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Storage;
using Zenvavel.Framework.Infrastructure.Imaging;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Forms.Domain;
using Zenvavel.Platform.Features.Forms.Services;
using Zenvavel.Platform.Features.Media;
using Zenvavel.Platform.Features.Media.Services;

namespace Zenvavel.Tests.Platform;

public sealed class WidgetsMediaAndFormsTests
{
    [Fact]
    public async Task Upload_is_accepted_only_when_its_bytes_are_the_type_its_name_claims_within_limits()
    {
        // A blank 40 by 20 image gives real PNG bytes to inspect.
        using var image = new Image<Rgba32>(40, 20);
        using var png = new MemoryStream();
        await image.SaveAsPngAsync(png);
        // Inspection needs only the image processor and the options, which set a 4096-byte limit.
        var media = new MediaService(null!, null!, null!, null!, new ImageSharpProcessor(), Options.Create(new MediaOptions { MaxFileSizeBytes = 4096 }));

        var accepted = await media.InspectAsync("a.png", png.Length, png);
        Assert.True(accepted.IsSuccess);
        Assert.Equal(("image/png", 40, 20), (accepted.Value.ContentType, accepted.Value.Width!.Value, accepted.Value.Height!.Value));
        // The same PNG bytes named .jpg fail as a mismatch, and .exe is not an allowed type.
        Assert.Equal("media.content_mismatch", (await media.InspectAsync("a.jpg", png.Length, png)).Error.Code);
        Assert.Equal("media.type_not_allowed", (await media.InspectAsync("a.exe", png.Length, png)).Error.Code);
        // A declared length of 5000 is over the 4096-byte limit.
        Assert.Equal("media.size", (await media.InspectAsync("a.png", 5000, png)).Error.Code);
        // A name that climbs out with .. gives null; a backslash becomes a forward slash.
        Assert.Null(MediaService.NormalizeStorageName("a/../../etc/passwd"));
        Assert.Equal("a/b.png", MediaService.NormalizeStorageName("a\\b.png"));
    }

    [Fact]
    public async Task Retention_removes_only_submissions_past_their_forms_limit_with_the_files_they_claimed()
    {
        var now = DateTimeOffset.Parse("2026-06-01T00:00:00Z");
        var storage = new Files();
        var services = new ServiceCollection()
            .AddSingleton<ISiteContext>(new Site())
            .AddSingleton<IClock>(new Clock(now))
            .AddSingleton<IFileStorage>(storage)
            .AddDbContext<PlatformDbContext>(options => options.UseInMemoryDatabase(Guid.NewGuid().ToString()))
            .BuildServiceProvider();
        var db = services.GetRequiredService<PlatformDbContext>();
        // limited keeps submissions for 30 days; kept sets no RetentionDays.
        var limited = new FormDefinition { Name = "limited", RetentionDays = 30 };
        var kept = new FormDefinition { Name = "kept" };
        // At 31 days this submission is past the 30-day limit. The 29-day one is within it, and
        // kept's 400-day one stays because its form has no limit.
        var old = new FormSubmission { FormDefinitionId = limited.Id, PayloadJson = "{}", CreatedOnUtc = now.AddDays(-31) };
        db.AddRange(limited, kept, old,
            new FormSubmission { FormDefinitionId = limited.Id, PayloadJson = "{}", CreatedOnUtc = now.AddDays(-29) },
            new FormSubmission { FormDefinitionId = kept.Id, PayloadJson = "{}", CreatedOnUtc = now.AddDays(-400) },
            new FormUpload { FormDefinitionId = limited.Id, FieldName = "f", FileName = "f.pdf", ContentType = "application/pdf", StorageName = "old.pdf", ClaimedBySubmissionId = old.Id, CreatedOnUtc = now.AddDays(-31) });
        await db.SaveChangesAsync();

        // The purge returns the number of submissions removed, here 1.
        Assert.Equal(1, await FormRetentionHostedService.PurgeExpiredSubmissionsAsync(services, CancellationToken.None));
        // Three submissions minus the purged one leave 2.
        Assert.Equal(2, await db.Set<FormSubmission>().CountAsync());
        Assert.Empty(db.Set<FormUpload>());
        Assert.Equal(["old.pdf"], storage.Deleted);
    }

    private sealed class Site : ISiteContext
    {
        public int SiteId => 1;
        public string Name => "site";
    }

    private sealed class Clock(DateTimeOffset now) : IClock
    {
        public DateTimeOffset UtcNow => now;
    }

    private sealed class Files : IFileStorage
    {
        public List<string> Deleted { get; } = [];
        /// <summary>
        /// Saving returns the name it was given, and reads find nothing.
        /// </summary>
        public Task<string> SaveAsync(string container, string fileName, Stream content, CancellationToken cancellationToken = default) => Task.FromResult(fileName);
        public Task<Stream?> OpenReadAsync(string container, string fileName, CancellationToken cancellationToken = default) => Task.FromResult<Stream?>(null);
        public Task<bool> ExistsAsync(string container, string fileName, CancellationToken cancellationToken = default) => Task.FromResult(false);
        public Task<bool> DeleteAsync(string container, string fileName, CancellationToken cancellationToken = default)
        {
            Deleted.Add(fileName);
            return Task.FromResult(true);
        }
    }
}
