/*
 * Identity rule tests built from real platform services and small fakes. The refresh token purge
 * and the layout choice normalizer run against the platform DbContext on in-memory SQLite. Profile
 * completion, the registration confirmation gate and the registration email use a settings fake
 * and a job store proxy. Now is the fixed instant shared by the clock fake and the confirmed user.
 * Each SQLite connection lives as long as its test, because the in-memory database exists only
 * while it is open.
 */
using System.Reflection;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Framework.Core.Abstractions;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Security.Registration;
using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Core.Theming;
using Zenvavel.Framework.Infrastructure.Messaging;
using Zenvavel.Platform.Content.Services;
using Zenvavel.Platform.Data;
using Zenvavel.Platform.Features.Identity;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Identity.Services;
using Zenvavel.Platform.Features.PageBuilder.Domain;

namespace Zenvavel.Tests.Platform;

public sealed class IdentityRulesTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-05-01T12:00:00Z");

    /// <summary>
    /// The platform's own context on an in-memory SQLite database, its schema built from the model; SQLite reads
    /// SQL Server's <c>(max)</c> lengths as a syntax error, so they are dropped from the script.
    /// </summary>
    private static PlatformDbContext Database(SqliteConnection connection)
    {
        // The caller keeps the connection open; the context and the schema script both use it.
        connection.Open();
        var context = new PlatformDbContext(new DbContextOptionsBuilder<PlatformDbContext>().UseSqlite(connection).Options);
        context.Database.ExecuteSqlRaw(context.Database.GenerateCreateScript().Replace("(max)", string.Empty));
        return context;
    }

    [Fact]
    public async Task Refresh_token_purge_drops_dead_families_and_spent_revocations_but_keeps_what_reuse_detection_needs()
    {
        using var connection = new SqliteConnection("DataSource=:memory:");
        await using var db = Database(connection);
        var now = Now.UtcDateTime;
        // Each token gets its own user and family and was issued 40 days before now.
        ApiRefreshToken Token(string hash, DateTime expires, DateTime absolute, DateTime? consumed = null, DateTime? revoked = null) => new()
        {
            TokenHash = hash, SecurityStampFingerprint = "f", UserId = Guid.NewGuid(), FamilyId = Guid.NewGuid(),
            IssuedAtUtc = now.AddDays(-40), ExpiresAtUtc = expires, AbsoluteExpiresAtUtc = absolute,
            ConsumedAtUtc = consumed, RevokedAtUtc = revoked,
        };
        // Traced through the purge: dead-family goes because its absolute expiry passed a minute
        // ago, though ExpiresAt is tomorrow. revoked-expired goes. consumed-expired-live-family
        // stays because its family lives 30 more days. revoked-still-valid has not expired and
        // stays. live stays.
        db.Set<ApiRefreshToken>().AddRange(
            Token("dead-family", now.AddDays(1), now.AddMinutes(-1)),
            Token("revoked-expired", now.AddMinutes(-1), now.AddDays(30), revoked: now.AddDays(-2)),
            Token("consumed-expired-live-family", now.AddMinutes(-1), now.AddDays(30), consumed: now.AddDays(-3)),
            Token("revoked-still-valid", now.AddDays(1), now.AddDays(30), revoked: now.AddDays(-1)),
            Token("live", now.AddDays(1), now.AddDays(30)));
        await db.SaveChangesAsync();

        // Only the database and the fixed clock are supplied.
        await new ApiRefreshTokenPurgeJob(db, new FixedClock(Now)).ExecuteAsync(null!, CancellationToken.None);

        var left = await db.Set<ApiRefreshToken>().AsNoTracking().Select(token => token.TokenHash).OrderBy(hash => hash).ToListAsync();
        // The three kept hashes in sorted order.
        Assert.Equal(["consumed-expired-live-family", "live", "revoked-still-valid"], left);
    }

    [Fact]
    public async Task A_layout_choice_keeps_a_part_only_when_it_names_a_live_part_of_its_own_kind()
    {
        using var connection = new SqliteConnection("DataSource=:memory:");
        await using var db = Database(connection);
        var header = new LayoutPart { Name = "Header", Kind = SiteLayoutPartKind.Header };
        db.Add(header);
        await db.SaveChangesAsync();
        var normalizer = new ContentLayoutChoiceNormalizer(db);

        // Inherit drops the part id even when it names a valid part.
        var inherit = await normalizer.NormalizeAsync(SiteLayoutPartMode.Inherit, header.Id, SiteLayoutPartKind.Header);
        Assert.Equal(new SiteLayoutPartChoice(SiteLayoutPartMode.Inherit, null), inherit.Value);

        var named = await normalizer.NormalizeAsync(SiteLayoutPartMode.Named, header.Id, SiteLayoutPartKind.Header);
        Assert.Equal(header.Id, named.Value.PartId);

        // A live part of another kind fails, and so does Named without a part id.
        Assert.True((await normalizer.NormalizeAsync(SiteLayoutPartMode.Named, header.Id, SiteLayoutPartKind.Footer)).IsFailure);
        Assert.True((await normalizer.NormalizeAsync(SiteLayoutPartMode.Named, null, SiteLayoutPartKind.Header)).IsFailure);
    }

    [Fact]
    public void Profile_completion_counts_confirmations_and_the_email_only_when_the_policy_asks_for_them()
    {
        // The user has both names and an unconfirmed phone but no email.
        var user = new AppUser { FirstName = "A", LastName = "B", PhoneNumber = "09120000000", PhoneNumberConfirmed = false };

        var relaxed = new ProfileCompletionPolicy(RequireVerifiedEmail: false, RequireVerifiedMobile: false);
        // With neither confirmation required, nothing is missing and completion is 100.
        Assert.Empty(MemberProfileCompletion.Evaluate(user, relaxed));
        Assert.Equal(100, MemberProfileCompletion.Percent(user, relaxed));

        var strict = new ProfileCompletionPolicy(RequireVerifiedEmail: true, RequireVerifiedMobile: true);
        // A strict policy lists three missing fields in this order and lowers completion to 50.
        Assert.Equal(
            [ProfileField.MobileConfirmed, ProfileField.Email, ProfileField.EmailConfirmed],
            MemberProfileCompletion.EvaluateFields(user, strict));
        Assert.Equal(50, MemberProfileCompletion.Percent(user, strict));
    }

    [Fact]
    public async Task An_unconfirmed_registration_may_sign_in_only_while_confirmation_does_not_block_sign_in()
    {
        var settings = new Settings();
        var gate = new RegistrationUserConfirmation(settings);
        var unconfirmed = new AppUser();
        var confirmed = new AppUser { RegistrationConfirmedOnUtc = Now };

        // Under Required, only a user with RegistrationConfirmedOnUtc set counts as confirmed.
        settings.Registration.Mode = RegistrationConfirmationMode.Required;
        Assert.False(await gate.IsConfirmedAsync(null!, unconfirmed));
        Assert.True(await gate.IsConfirmedAsync(null!, confirmed));

        settings.Registration.Mode = RegistrationConfirmationMode.Optional;
        // Under Optional, the unconfirmed user passes as well.
        Assert.True(await gate.IsConfirmedAsync(null!, unconfirmed));
    }

    [Fact]
    public async Task The_registration_mail_subject_names_the_site_as_plain_text()
    {
        // DispatchProxy builds an IJobService whose calls the other test class's JobStore records.
        var jobs = DispatchProxy.Create<IJobService, Jobs.PlatformServicesJobTests.JobStore>();
        var sender = new EmailRegistrationConfirmationSender(jobs, new Settings(), []);

        Assert.True((await sender.SendAsync(new RegistrationConfirmationMessage
        {
            UserId = Guid.NewGuid(),
            Destination = "sara@example.test",
            DisplayName = "سارا",
            SiteName = "فروشگاه گل",
            ConfirmationUrl = "https://example.test/confirm?t=1",
            ExpiresInMinutes = 60,
        })).IsSuccess);

        // Exactly one job call is recorded, and its first argument is the email job's arguments.
        var mail = (SendEmailJobArgs)Assert.Single(((Jobs.PlatformServicesJobTests.JobStore)(object)jobs).Calls).Args[0]!;
        // The subject holds the site name exactly as given, with no HTML encoding.
        Assert.Equal("تأیید ثبت‌نام در فروشگاه گل", mail.Subject);
    }

    private sealed class FixedClock(DateTimeOffset now) : IClock
    {
        public DateTimeOffset UtcNow => now;
    }

    private sealed class Settings : ISettingsService
    {
        public RegistrationConfirmationSettings Registration { get; } = new();

        /// <summary>
        /// The fake hands back the same Registration object when T is
        /// RegistrationConfirmationSettings, so changing Mode affects later calls. Any other
        /// settings type gets a new default instance.
        /// </summary>
        public Task<T> GetAsync<T>(CancellationToken cancellationToken = default) where T : class, ISettings, new()
            => Task.FromResult(Registration as T ?? new T());

        public Task<Result> SaveAsync<T>(T settings, CancellationToken cancellationToken = default) where T : class, ISettings, new()
            => Task.FromResult(Result.Success());
    }
}
