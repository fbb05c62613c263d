using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Options;

namespace Zenvavel.Framework.Infrastructure.Backups.Sources;

/// <summary>
/// The compiled application itself, for installing the site on another host. It only
/// works when the site runs from a publish output rather than from the project folder.
///
/// Not restored in place, and <see cref="BackupSourceDescriptor.RestoreRequiresRestart"/>
/// is on: the files of a site that is serving requests cannot be replaced safely from
/// within it, which is why the bundled installer does this part instead.
/// </summary>
public sealed class ApplicationBackupSource : FileSetBackupSource
{
    private readonly IOptions<ZenvavelOptions> _options;
    private readonly IOptions<BackupOptions> _backups;
    private readonly IHostEnvironment _environment;

    // The dependency manifest is the one file a publish always produces and a source
    // checkout never has - so it identifies a build output.
    private const string PublishMarkerPattern = "*.deps.json";

    public ApplicationBackupSource(
        IOptions<ZenvavelOptions> options,
        IOptions<BackupOptions> backups,
        IHostEnvironment environment)
    {
        _options = options;
        _backups = backups;
        _environment = environment;
    }

    /// <summary>
    /// The package is part of a full backup but is off by default in a custom selection.
    /// </summary>
    public override BackupSourceDescriptor Descriptor { get; } = new()
    {
        Id = "application",
        Title = "فایل‌های اجرایی سایت",
        Description = "کل برنامهٔ کامپایل‌شده، برای نصب روی یک هاست دیگر.",
        Icon = "bi-box-seam",
        Order = 50,
        IncludedByDefault = false,
        IncludedInFull = true,
        Sensitive = false,
        RestoreRequiresRestart = true,
    };

    protected override bool SupportsInPlaceRestore => false;

    public override async Task<Result> CheckAvailabilityAsync(CancellationToken cancellationToken)
    {
        // A failure from the base listing is returned as-is, before the publish-shape checks run.
        var listing = await base.CheckAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        if (listing.IsFailure)
        {
            return listing;
        }

        // Normalised to an absolute path so the file probes and the prefix test in AddIfInside
        // compare like with like.
        var contentRoot = Path.GetFullPath(_environment.ContentRootPath);

        // A source checkout has the same assemblies and the same configuration as a
        // publish output, but not the same shape: there is no publish marker, and the
        // project file sits beside the code. Backing one up as the application produces
        // a package that installs to a broken host, so it is refused here.
        var looksLikePublishOutput = Directory.EnumerateFiles(contentRoot, PublishMarkerPattern).Any();
        var containsProject = Directory.EnumerateFiles(contentRoot, "*.csproj").Any();
        // Both tests must pass: a folder that holds a publish marker and also a project file is
        // still refused.
        if (containsProject || !looksLikePublishOutput)
        {
            return Result.Failure(new Error(
                "backup.application_not_published",
                "این سایت از پوشهٔ پروژه اجرا می‌شود، نه از خروجی publish. بستهٔ کامل از چنین پوشه‌ای روی هاست اجرا نمی‌شود (فایل‌های اجرایی در bin هستند و web.config وجود ندارد). ابتدا `dotnet publish` بگیرید و سایت را از همان خروجی اجرا کنید، یا این بخش را از پشتیبان بردارید و فقط دیتا را منتقل کنید."));
        }

        return Result.Success();
    }

    protected override string RestoreUnsupportedMessage =>
        "فایل‌های اجرایی سایت را نمی‌توان روی سایت در حال اجرا بازیابی کرد؛ این کار توسط نصب‌کنندهٔ بستهٔ کامل انجام می‌شود.";

    /// <summary>
    /// A single root with an empty relative path, so the content root's files sit at the top of the
    /// package.
    /// </summary>
    protected override IReadOnlyList<BackupRootSet> GetRoots()
    {
        var options = _options.Value;

        // App_Data sits under the content root but holds data, not code, so it is left out.
        var excluded = new List<string>
        {
            "App_Data",
        };

        // Optional and often relative, so resolved against the folder the app is
        // actually running from rather than taken at face value.
        AddIfInside(excluded, options.PluginsPath);
        AddIfInside(excluded, options.ThemesPath);

        // And the backup output, so a package never grows into the next package.
        var contentRoot = Path.GetFullPath(_environment.ContentRootPath);
        // Resolved against the same content root as the plugin and theme paths, so a relative
        // backup setting is excluded exactly when it lands inside the site.
        AddIfInside(excluded, _backups.Value.ResolveRoot(contentRoot));

        // And the backup working folder, so its scratch files are not swept into the package.
        AddIfInside(excluded, _backups.Value.ResolveWork(contentRoot));

        return
        [
            new BackupRootSet(
                Name: string.Empty,
                Root: Path.GetFullPath(_environment.ContentRootPath),
                ExcludedDirectories: excluded,
                ExcludedNamePatterns:
                [
                    // Debug symbols, logs and build leftovers are not needed to run the site.
                    "*.pdb",
                    "*.log",
                    "obj",

                    // The maintenance switch and per-install settings, which belong to
                    // one host and are not shipped to the next.
                    "app_offline.htm",
                    "appsettings.Local.json",
                    "appsettings.Development.json",
                    "manifest.json",
                    "zenvavel-restore",
                ]),
        ];
    }

    /// <summary>
    /// Path.Combine returns the configured value unchanged when it is absolute, so one call covers
    /// both relative and absolute settings. The separator appended to the prefix keeps a sibling
    /// out. For example, with root C:\site, C:\site-backups does not match but C:\site\backups
    /// does. An empty setting resolves to the root itself, which has no trailing separator, so it
    /// is skipped rather than excluding everything.
    /// </summary>
    private void AddIfInside(List<string> excluded, string configured)
    {
        // Only entries that live under the root can be expressed as an exclusion; an
        // absolute path elsewhere is backed up (or not) in its own right.
        var contentRoot = Path.GetFullPath(_environment.ContentRootPath);
        var absolute = Path.GetFullPath(Path.Combine(contentRoot, configured));
        if (absolute.StartsWith(contentRoot.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase))
        {
            // Forward slashes, to match the form of the App_Data entry.
            excluded.Add(Path.GetRelativePath(contentRoot, absolute).Replace('\\', '/'));
        }
    }
}
