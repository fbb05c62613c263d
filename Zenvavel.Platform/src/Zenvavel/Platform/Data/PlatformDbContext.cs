using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Zenvavel.Platform.Features.Identity.Domain;
using Zenvavel.Platform.Features.Settings.Domain;
using Zenvavel.Framework.Infrastructure.Auditing;
using Zenvavel.Framework.Infrastructure.Autosave;
using Zenvavel.Framework.Infrastructure.Data;
using Zenvavel.Framework.Infrastructure.Data.Interceptors;
using Zenvavel.Framework.Infrastructure.Logging;
using Zenvavel.Framework.Infrastructure.Revisions;

namespace Zenvavel.Platform.Data;

/// <summary>
/// The single, shared EF Core context for the application and every enabled feature.
///
/// Features contribute <c>IEntityTypeConfiguration&lt;TEntity&gt;</c> classes that are discovered
/// and applied here automatically — there is exactly one place where tables are defined.
///
/// It is <see cref="IdentityDbContext{TUser,TRole,TKey}"/> because the Identity feature's stores
/// are backed by it.
/// </summary>
public sealed class PlatformDbContext : IdentityDbContext<AppUser, AppRole, Guid>
{
    private readonly string? _schema;

    public PlatformDbContext(DbContextOptions<PlatformDbContext> options)
        : base(options) =>
        _schema = options.FindExtension<ZenvavelSchemaOptionsExtension>()?.Schema;

    /// <summary>Permission rows.</summary>
    public DbSet<Permission> Permissions => Set<Permission>();

    /// <summary>Role ↔ permission grants.</summary>
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();

    /// <summary>Per-user explicit permission overrides.</summary>
    public DbSet<UserPermission> UserPermissions => Set<UserPermission>();

    /// <summary>Settings documents.</summary>
    public DbSet<Setting> Settings => Set<Setting>();

    /// <summary>Lifts the site query filter from this context's queries until the returned handle is disposed.</summary>
    public IDisposable BypassSiteQueryFilters() => SiteDataScope.BypassSiteFilter(this);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        // Non-dbo deployments: the model defaults to the configured schema. When the schema is
        // unset the model stays on the default schema. Must run before the base configuration.
        if (!string.IsNullOrEmpty(_schema))
        {
            // HasDefaultSchema only applies to entities configured after it, so it must come
            // before the Identity tables and feature tables are set up below.
            modelBuilder.HasDefaultSchema(_schema);
        }

        // The base call sets up the Identity tables; the feature configurations after it can
        // override that Identity mapping.
        base.OnModelCreating(modelBuilder);

        // Every IEntityTypeConfiguration<TEntity> in this assembly is applied here.
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(PlatformDbContext).Assembly);

        // System: the audit log.
        modelBuilder.ApplyAuditModel();

        // System Log: operational logging.
        modelBuilder.ApplySystemLogModel();

        // Revisions & drafts: version history and resumable drafts.
        modelBuilder.ApplyRevisionModel();

        // Autosaved editor drafts.
        modelBuilder.ApplyAutosaveModel();

        // Cross-cutting model conventions owned by the Framework.
        modelBuilder.ApplyZenvavelConventions(this);
    }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        base.OnConfiguring(optionsBuilder);

        // Cross-cutting stamping interceptors, process-wide singletons.
        optionsBuilder.AddInterceptors(SiteStampingInterceptor.Instance, SiteSessionInterceptor.Instance);
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);
        // The base call comes first so the Framework conventions build on the defaults.
        configurationBuilder.ApplyZenvavelConventions();
    }
}
