using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Options;

namespace Zenvavel.Framework.Infrastructure.Backups.Sources;

/// <summary>
/// The extensions folder: installed plugins and on-disk themes.
/// </summary>
public sealed class ExtensionsBackupSource : FileSetBackupSource
{
    private readonly IOptions<ZenvavelOptions> options;
    private readonly IHostEnvironment environment;

    /// <summary>Initializes a new instance of the <see cref="ExtensionsBackupSource"/> class.</summary>
    public ExtensionsBackupSource(IOptions<ZenvavelOptions> options, IHostEnvironment environment)
    {
        this.options = options;
        this.environment = environment;
    }

    /// <inheritdoc/>
    public override BackupSourceDescriptor Descriptor { get; } = new()
    {
        Id = "extensions",
        Title = "افزونه‌ها و قالب‌ها",
        Description = "پلاگین‌های نصب‌شده و قالب‌های پوشه‌ای.",
        Icon = "bi-puzzle",
        Order = 30,
        IncludedByDefault = false,
        IncludedInFull = true,
        Sensitive = true,
        RestoreRequiresRestart = true
    };

    /// <inheritdoc/>
    protected override string UnavailableMessage => "پوشهٔ افزونه‌ها یا قالب‌ها پیدا نشد.";

    /// <summary>
    /// Refuses the export from a Development host, and from any host where an
    /// extension folder is development-shaped, naming that folder, instead of
    /// producing an archive whose restore cannot come up clean.
    /// </summary>
    public override async Task<Result> CheckAvailabilityAsync(CancellationToken cancellationToken)
    {
        // The base check runs first, so a missing folder is reported before any development check.
        Result baseAvailability = await base.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        if (baseAvailability.IsFailure)
        {
            return baseAvailability;
        }

        // A Development host is refused whatever its extension folders contain.
        if (environment.IsDevelopment())
        {
            return Result.Failure(new Error(
                "backup.extensions_development",
                "افزونه‌ها و قالب‌ها از سایتی که در حالت Development اجرا می‌شود منتقل نمی‌شوند: شکل پوشهٔ توسعه روی سرور قابل بارگذاری نیست. بقیهٔ بخش‌ها (پایگاه‌داده، رسانه و پیکربندی) بدون مشکل منتقل می‌شوند."));
        }

        string? offender = FindDevelopmentShaped();
        if (offender is not null)
        {
            // A non-Development host that still runs an extension from a
            // development-shaped folder.
            return Result.Failure(new Error(
                "backup.extensions_development",
                "ماژول «" + offender + "» به شکل پوشهٔ توسعه است (پروژه و bin) و بستهٔ قابل نصبی نمی‌سازد. نسخهٔ publish‌شدهٔ آن را در پوشهٔ ماژول‌ها بگذارید یا این بخش را از پشتیبان بردارید."));
        }

        return Result.Success();
    }

    /// <summary>
    /// Returns "root/folder" for the first extension folder that is
    /// development-shaped, or null when none is. A *.csproj directly under a
    /// folder means a linked project; an obj folder means a project build.
    /// </summary>
    private string? FindDevelopmentShaped()
    {
        foreach (BackupRootSet set in GetRoots())
        {
            if (!Directory.Exists(set.Root))
            {
                continue;
            }

            // Only the direct child folders of each root are inspected, and the first match stops
            // the search, so one folder is named per check.
            foreach (string pluginFolder in Directory.EnumerateDirectories(set.Root))
            {
                // Looks for a project file in the folder itself only, not in its subfolders.
                if (Directory.EnumerateFiles(pluginFolder, "*.csproj").Any()
                    || Directory.Exists(Path.Combine(pluginFolder, "obj")))
                {
                    // For example, "plugins/Blog".
                    return set.Name + "/" + Path.GetFileName(pluginFolder);
                }
            }
        }

        return null;
    }

    /// <inheritdoc/>
    protected override IReadOnlyList<BackupRootSet> GetRoots()
    {
        ZenvavelOptions value = options.Value;
        // Both roots are always returned. The base check passes when either one exists, so a site
        // with plugins but no themes folder can still export.
        return
        [
            new BackupRootSet(
                "plugins",
                Resolve(value.PluginsPath),
                ExcludedNamePatterns: ["*.pdb"]),
            new BackupRootSet(
                "themes",
                Resolve(value.ThemesPath),
                ExcludedDirectories: Array.Empty<string>(),
                // Build output and debug symbols stay out of a theme.
                ExcludedNamePatterns: ["bin", "obj", "*.pdb"])
        ];
    }

    /// <summary>
    /// Resolves a configured extension root: relative paths hang off the
    /// content root, rooted paths are used as is.
    /// </summary>
    private string Resolve(string configured) =>
        Path.GetFullPath(Path.Combine(environment.ContentRootPath, configured));
}
