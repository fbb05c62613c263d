using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Zenvavel.Framework.Core.Localization;
using Zenvavel.Framework.Core.Options;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Reads a host's translation data files from <c>ZenvavelOptions.TranslationsPath</c>: per culture, the file
/// <c>{culture}.json</c> and then every file in the <c>{culture}/</c> directory in ordinal order.
/// </summary>
/// <remarks>
/// The precedence the file layout buys, in ascending order: the shared file, then one file at a time from the
/// directory. Missing files and a missing root are both the empty result — the first run's state, and a host that
/// ships no data files at all is legitimate.
/// </remarks>
internal sealed class FileTranslationSource : ITranslationSource
{
    private readonly IHostEnvironment _environment;
    private readonly IOptions<ZenvavelOptions> _options;
    private readonly ILogger<FileTranslationSource> _logger;

    public FileTranslationSource(
        IHostEnvironment environment,
        IOptions<ZenvavelOptions> options,
        ILogger<FileTranslationSource> logger)
    {
        _environment = environment;
        _options = options;
        _logger = logger;
    }

    public int Order => 10;

    /// <inheritdoc />
    public async Task<IReadOnlyDictionary<string, string>> LoadAsync(string culture, CancellationToken cancellationToken = default)
    {
        var root = ResolveRoot();

        if (root == null)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        if (TranslationConstants.IsValidKey(culture) == false)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var entries = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Later files overwrite earlier keys, so a directory file overrides the shared file and
        // later-sorted files override earlier ones.
        foreach (var file in EnumerateFiles(root, culture))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Read errors such as a file deleted mid-enumeration are not caught here and propagate
            // to the caller.
            var contents = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);

            foreach (var (key, value) in TranslationJson.Parse(contents, _logger, file))
            {
                entries[key] = value;
            }
        }

        return entries;
    }

    private string? ResolveRoot()
    {
        var configured = _options.Value.TranslationsPath;

        if (string.IsNullOrWhiteSpace(configured))
        {
            return null;
        }

        // Relative paths resolve against the content root; an absolute configured path replaces it
        // entirely.
        var root = Path.GetFullPath(Path.Combine(_environment.ContentRootPath, configured));

        return Directory.Exists(root) == false ? null : root;
    }

    private IEnumerable<string> EnumerateFiles(string root, string culture)
    {
        // The separator and ".." checks refuse anything that could leave the root up front; IsInside checks the
        // resolved paths again.
        if (culture.Contains(Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || culture.Contains(Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            || culture.Contains("..", StringComparison.Ordinal))
        {
            yield break;
        }

        var shared = Path.GetFullPath(Path.Combine(root, culture + ".json"));

        if (IsInside(root, shared) && File.Exists(shared))
        {
            yield return shared;
        }

        var directory = Path.GetFullPath(Path.Combine(root, culture));

        if (IsInside(root, directory) == false || Directory.Exists(directory) == false)
        {
            yield break;
        }

        // Ordinal sort gives a fixed, culture-independent precedence, so "a.json" is applied
        // before "b.json".
        foreach (var file in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly).OrderBy(path => path, StringComparer.Ordinal))
        {
            yield return file;
        }
    }

    private static bool IsInside(string root, string candidate)
    {
        // Appending the separator stops a sibling such as "root-extra" from matching "root" as a
        // prefix.
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;

        return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
