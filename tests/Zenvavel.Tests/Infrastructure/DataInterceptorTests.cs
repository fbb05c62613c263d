using Microsoft.Extensions.DependencyInjection;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Domain;
using Zenvavel.Framework.Infrastructure.Data.Interceptors;

namespace Zenvavel.Tests.Infrastructure;

public class DataInterceptorTests
{
    /// <summary>
    /// A fixed clock lets the stamped times compare exactly.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-03-01T10:00:00Z");

    [Fact]
    public void Saves_stamp_the_writing_site_and_audit_times_refuse_cross_site_rows_and_turn_deletes_into_flags()
    {
        // Site 5 is reached through the application service provider, and the note saved below is
        // stamped with it.
        var services = new ServiceCollection().AddSingleton<ISiteContext>(new Site(5)).BuildServiceProvider();
        var clock = new Clock();
        var options = new DbContextOptionsBuilder<NotesContext>()
            .UseInMemoryDatabase(Guid.NewGuid().ToString())
            .UseApplicationServiceProvider(services)
            .AddInterceptors(new AuditableEntityInterceptor(clock, new Anonymous()), new SoftDeleteInterceptor(clock), SiteStampingInterceptor.Instance)
            .Options;

        using (var context = new NotesContext(options))
        {
            // An unset SiteId is filled with the writing site.
            context.Notes.Add(new Note { Text = "mine" });
            context.SaveChanges();
            var note = context.Notes.Single();
            Assert.Equal(5, note.SiteId);
            Assert.Equal(Now, note.CreatedOnUtc);

            // A row naming another site fails the whole save.
            context.Notes.Add(new Note { Text = "theirs", SiteId = 3 });
            Assert.Throws<InvalidOperationException>(() => context.SaveChanges());
            // Clearing drops the rejected entry so the next save does not retry it.
            context.ChangeTracker.Clear();

            // The remove is saved as a flag, and a fresh context shows the row is still stored.
            context.Notes.Remove(context.Notes.Single());
            context.SaveChanges();
        }

        using (var context = new NotesContext(options))
        {
            var kept = context.Notes.Single();
            Assert.True(kept.IsDeleted);
            Assert.Equal(Now, kept.DeletedOnUtc);
        }
    }

    private sealed class NotesContext(DbContextOptions<NotesContext> options) : DbContext(options)
    {
        public DbSet<Note> Notes => Set<Note>();
    }

    private sealed class Note : Entity, ISiteScoped, ISoftDelete, IAuditable
    {
        public string Text { get; set; } = string.Empty;

        public int SiteId { get; set; }

        public bool IsDeleted { get; set; }

        public DateTimeOffset? DeletedOnUtc { get; set; }

        public DateTimeOffset CreatedOnUtc { get; set; }

        public Guid? CreatedById { get; set; }

        public DateTimeOffset? ModifiedOnUtc { get; set; }

        public Guid? ModifiedById { get; set; }
    }

    private sealed class Site(int id) : ISiteContext
    {
        public int SiteId => id;

        public string Name => "site";
    }

    private sealed class Anonymous : ICurrentUser
    {
        public Guid? UserId => null;

        public string? UserName => null;

        public bool IsAuthenticated => false;
    }

    private sealed class Clock : IClock
    {
        public DateTimeOffset UtcNow => Now;
    }
}
