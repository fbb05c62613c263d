using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using System.Text.Json.Nodes;

namespace Zenvavel.Framework.Infrastructure.Backups.Sources;

/// <summary>
/// The encryption keys, the translations, and a sanitized copy of the site's
/// local settings.
///
/// Keys are the one source that cannot come from a reinstall: without the Data
/// Protection keyring, encrypted settings and protected cookies on the restored
/// site decrypt to nothing.
///
/// The keyring is read when the host starts, so a restore of this source only
/// takes effect after a restart.
/// </summary>
public sealed class ConfigurationBackupSource : FileSetBackupSource
{
    /// <summary>The local settings file under the content root.</summary>
    private const string LocalSettingsFile = "appsettings.Local.json";

    /// <summary>
    /// The sanitized copy of the local settings. Connection strings are
    /// deliberately not carried: they are the installer's job on the target.
    /// </summary>
    private const string SanitizedEntry = "settings/appsettings.Local.sanitized.json";

    /// <summary>Sections removed from the sanitized copy.</summary>
    private static readonly string[] StrippedSections = ["ConnectionStrings"];

    /// <summary>Licensing keys reinstalled on the target rather than carried.</summary>
    private static readonly string[] StrippedUpdateKeys =
    [
        "SiteId", "SiteKey", "SiteDomain", "SigningPublicKey", "RegistrationKey"
    ];

    /// <summary>Developer keys the target decides for itself.</summary>
    private static readonly string[] StrippedDeveloperKeys = ["TrustedKeys"];

    private readonly IHostEnvironment environment;

    /// <summary>Initializes a new instance of the <see cref="ConfigurationBackupSource"/> class.</summary>
    public ConfigurationBackupSource(IHostEnvironment environment) => this.environment = environment;

    /// <inheritdoc/>
    public override BackupSourceDescriptor Descriptor { get; } = new()
    {
        Id = "configuration",
        Title = "پیکربندی و کلیدهای رمزنگاری",
        Description = "تنظیمات سایت و کلیدهای Data Protection (بدون رشتهٔ اتصال و هویت لایسنس).",
        Icon = "bi-sliders",
        Order = 40,
        IncludedByDefault = false,
        IncludedInFull = true,
        Sensitive = true,
        RestoreRequiresRestart = true
    };

    /// <inheritdoc/>
    protected override IReadOnlyList<BackupRootSet> GetRoots() =>
    [
        new BackupRootSet(
            "keys",
            Path.Combine(environment.ContentRootPath, "App_Data", "keys")),

        new BackupRootSet(
            "translations",
            Path.Combine(environment.ContentRootPath, "App_Data", "translations"))
    ];

    /// <inheritdoc/>
    public override async Task<Result> CaptureAsync(IBackupWriteContext context, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(context);

        // Keys and translations go first. If neither folder exists, the failure is returned and no
        // settings copy is written.
        Result result = await base.CaptureAsync(context, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            return result;
        }

        // The connection string and the licensing identity are not carried on
        // a restore. Shipping them would point the target at the source
        // database and hand it a registration already in use; both are the
        // installer's job on the target.
        string appSettings = Path.Combine(environment.ContentRootPath, LocalSettingsFile);
        // Without a local settings file the capture still succeeds, just without the settings
        // entry and its metadata.
        if (!File.Exists(appSettings))
        {
            return Result.Success();
        }

        try
        {
            string json = await File.ReadAllTextAsync(appSettings, cancellationToken).ConfigureAwait(false);
            string sanitized = Sanitize(json);
            // On restore this entry's "settings" root has no matching directory among this
            // source's roots, so the base restore logs it and skips it.
            await using Stream stream = await context.OpenWriteAsync(SanitizedEntry, cancellationToken).ConfigureAwait(false);
            // A null encoding gives UTF-8 without a byte-order mark. Because the writer is
            // declared after the stream, it is disposed and flushed first.
            await using var writer = new StreamWriter(stream, encoding: null, bufferSize: -1, leaveOpen: true);
            await writer.WriteAsync(sanitized.AsMemory(), cancellationToken).ConfigureAwait(false);
            // Set only after the write completes, so the metadata never names an entry that
            // failed.
            context.SetMetadata("localSettings", SanitizedEntry);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            context.Progress.Log($"تنظیمات محلی خوانده نشد و در بسته قرار نگرفت: {ex.Message}");
        }

        return Result.Success();
    }

    /// <summary>
    /// Removes the parts of the local settings that do not belong to the
    /// target, leaving the rest untouched. A document that is not a JSON
    /// object comes back empty.
    /// </summary>
    internal static string Sanitize(string json)
    {
        // An array or scalar document, or a literal null, becomes "{}". An empty or malformed file
        // throws JsonException, which the capture catches.
        if (JsonNode.Parse(json) is not JsonObject root)
        {
            return "{}";
        }

        // Names are matched with the parser's default case-sensitive comparison.
        foreach (string section in StrippedSections)
        {
            root.Remove(section);
        }

        // Only keys under "Zenvavel" are stripped. Same-named keys elsewhere in the document are
        // kept.
        if (root["Zenvavel"] is JsonObject zenvavel)
        {
            Strip(zenvavel, "Updates", StrippedUpdateKeys);
            Strip(zenvavel, "Developer", StrippedDeveloperKeys);
        }

        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        static void Strip(JsonObject parent, string sectionName, string[] keys)
        {
            if (parent[sectionName] is not JsonObject section)
            {
                return;
            }

            foreach (string key in keys)
            {
                section.Remove(key);
            }

            // An emptied section is dropped whole, as is one that was already empty. For example,
            // an "Updates" holding only SiteId and SiteKey disappears.
            if (section.Count == 0)
            {
                parent.Remove(sectionName);
            }
        }
    }
}
