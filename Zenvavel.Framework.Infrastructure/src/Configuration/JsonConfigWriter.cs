using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Zenvavel.Framework.Core.Configuration;

namespace Zenvavel.Framework.Infrastructure.Configuration;

/// <summary>
/// Persists configuration edits into an in-content-root <c>appsettings.Local.json</c>,
/// then calls <c>Reload()</c> on the live <see cref="IConfiguration"/> so a save takes
/// effect immediately.
///
/// Writes are serialized through a gate, and the file is replaced atomically
/// (temp file + move) so a crash can never leave a half-written, unparseable file.
/// Existing keys are kept; the file is rewritten whole.
/// </summary>
internal sealed class JsonConfigWriter : IWritableConfigStore
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
    };

    private readonly IConfiguration _configuration;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonConfigWriter(IHostEnvironment environment, IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(environment);
        ArgumentNullException.ThrowIfNull(configuration);
        _configuration = configuration;
        FilePath = Path.Combine(environment.ContentRootPath, "appsettings.Local.json");
    }

    public string FilePath { get; }

    public async Task SetAsync(IReadOnlyDictionary<string, string?> values, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(values);

        // The wait happens outside the try, so Release runs only after the gate was taken. A
        // cancelled wait releases nothing.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Reading, merging and writing all happen inside the gate, so two concurrent saves
            // cannot drop each other's keys.
            var root = await ReadAsync(cancellationToken).ConfigureAwait(false);
            foreach (var (key, value) in values)
            {
                Apply(root, key, value);
            }

            await WriteAtomicAsync(root, cancellationToken).ConfigureAwait(false);

            // Only a configuration root can be reloaded here. Otherwise the file is written but no
            // reload is triggered.
            if (_configuration is IConfigurationRoot configurationRoot)
            {
                configurationRoot.Reload();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<JsonObject> ReadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath))
        {
            return [];
        }

        await using FileStream stream = File.OpenRead(FilePath);
        // A file whose top level is not an object is treated as empty, and the next write replaces
        // it.
        return await JsonNode.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false) is JsonObject root
            ? root
            : [];
    }

    /// <summary>
    /// Merges a single flat key (<c>A:B:C</c>) into the JSON tree, creating intermediate
    /// objects as needed. A <c>null</c> value removes the leaf and any parents it leaves empty.
    /// </summary>
    private static void Apply(JsonObject root, string key, string? value)
    {
        // Empty and blank segments are dropped: " A :: B " becomes A and B, and a key made only of
        // colons is ignored.
        var segments = key.Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length == 0)
        {
            return;
        }

        List<JsonObject> ancestors = new(segments.Length) { root };
        JsonObject node = root;

        for (var index = 0; index < segments.Length - 1; index++)
        {
            // When setting, a non-object value on the path is replaced by a new object.
            if (node[segments[index]] is not JsonObject child)
            {
                if (value is null)
                {
                    return; // removing a key that was never there
                }

                child = [];
                node[segments[index]] = child;
            }

            node = child;
            ancestors.Add(child);
        }

        var leaf = segments[^1];
        if (value is not null)
        {
            // Values are always stored as JSON strings.
            node[leaf] = value;
            return;
        }

        node.Remove(leaf);
        // Prunes upward: removing A:B:C when C was B's only key removes B from A. If A is then
        // empty, A is removed from the root. The root itself is never removed.
        for (var index = ancestors.Count - 1; index > 0; index--)
        {
            if (ancestors[index].Count > 0)
            {
                break;
            }

            ancestors[index - 1].Remove(segments[index - 1]);
        }
    }

    private async Task WriteAtomicAsync(JsonObject root, CancellationToken cancellationToken)
    {
        // The temp file has a fixed name beside the target, and the gate keeps two saves on this
        // instance from sharing it.
        var tempPath = FilePath + ".tmp";

        await using (FileStream stream = File.Create(tempPath))
        {
            await JsonSerializer.SerializeAsync(stream, root, SerializerOptions, cancellationToken).ConfigureAwait(false);
        }

        // The temp file is restricted before the move so the final file never appears with wider
        // permissions. On Windows, or if the call fails, nothing changes.
        RestrictPermissions(tempPath);

        // Atomic on the same volume, which holds here: both files live next to each other.
        File.Move(tempPath, FilePath, overwrite: true);
        RestrictPermissions(FilePath);
    }

    private static void RestrictPermissions(string path)
    {
        try
        {
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
        catch (Exception)
        {
        }
    }
}
