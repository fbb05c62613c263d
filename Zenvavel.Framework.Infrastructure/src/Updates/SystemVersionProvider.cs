using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Updates;

namespace Zenvavel.Framework.Infrastructure.Updates;

/// <summary>
/// Reports the installed version. Sources, strictly in order: <c>version.json</c> in the content
/// root, then the entry assembly's informational version, then a placeholder.
/// </summary>
/// <remarks>
/// Computed once per process, then held for the process's lifetime: replacing
/// <c>version.json</c> takes effect in the next process.
/// </remarks>
public sealed class SystemVersionProvider : ISystemVersionProvider
{
    private readonly Lazy<string> _version;

    public SystemVersionProvider(IHostEnvironment environment)
    {
        // Lazy's default mode is thread-safe, so concurrent first reads run the resolution only
        // once.
        _version = new Lazy<string>(() => ReadInstalledVersion(environment.ContentRootPath));
    }

    /// <inheritdoc />
    public string CurrentVersion => _version.Value;

    /// <summary>
    /// The version.json-first resolution, usable without a host (the host-bound path goes through
    /// <see cref="IHostEnvironment"/>).
    /// </summary>
    public static string ReadInstalledVersion(string contentRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contentRoot);

        // version.json in the content root is the first source of truth. Anything that is not a
        // well-formed manifest falls through to the next source.
        var manifestPath = Path.Combine(contentRoot, "version.json");
        try
        {
            if (File.Exists(manifestPath))
            {
                // The property lookup is case-sensitive: only "version" counts, and a non-string
                // or blank value falls through.
                using var document = JsonDocument.Parse(File.ReadAllText(manifestPath));
                if (document.RootElement.TryGetProperty("version", out var valueElement)
                    && valueElement.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(valueElement.GetString()))
                {
                    return valueElement.GetString()!;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // A manifest that exists but cannot be read/parsed is treated exactly like one that
            // does not: fall through to the display version.
        }

        var displayVersion = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(displayVersion))
        {
            return "0.0.0";
        }

        // Strip SemVer build metadata ("+sha" suffix); the pre-release part is kept.
        var plusIndex = displayVersion.IndexOf('+');
        // "2.1.0-rc.1+abc123" becomes "2.1.0-rc.1". An index of 0, meaning a leading '+', returns
        // the string unchanged.
        return plusIndex <= 0 ? displayVersion : displayVersion[..plusIndex];
    }
}
