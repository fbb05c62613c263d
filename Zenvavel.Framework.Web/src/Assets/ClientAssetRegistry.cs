/*
 * Builds a case-insensitive catalogue of client asset packages from the registered providers and
 * expands requested package names into ordered lists of files. The constructor copies each
 * descriptor's collections, validates names, provenance, dependencies and file paths, and rejects
 * duplicate package names and duplicate file paths. It then checks that each dependency is
 * registered and walks every package once, so a cycle fails at construction rather than during a
 * render. Resolve performs a depth-first walk through Visit that puts dependencies before their
 * dependents, then keeps only the files of the requested kind and direction.
 */
#pragma warning disable CS1591

using System.Text.RegularExpressions;
using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Assets;

internal sealed partial class ClientAssetRegistry : IClientAssetRegistry
{
    private readonly IReadOnlyDictionary<string, ClientAssetDescriptor> _byName;

    public ClientAssetRegistry(IEnumerable<IClientAssetProvider> providers)
    {
        ArgumentNullException.ThrowIfNull(providers);

        // Freeze runs before Validate, so a null dependency or file collection fails with Freeze's
        // own message. A provider that returns null from GetAssets contributes no packages.
        var descriptors = providers
            .SelectMany(static provider => provider.GetAssets() ?? [])
            .Select(Freeze)
            .ToList();

        foreach (var descriptor in descriptors)
        {
            Validate(descriptor);
        }

        // Names are grouped ignoring case, so "Core" and "core" count as duplicates. This matches
        // the comparer of the lookup dictionary built below, whose construction would otherwise
        // throw.
        var duplicateName = descriptors
            .GroupBy(static descriptor => descriptor.Name, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateName is not null)
        {
            throw new InvalidOperationException(
                $"Client asset package '{duplicateName.Key}' is registered more than once.");
        }

        // A path listed twice inside a single package also trips this check, and the message then
        // repeats that package's name.
        var duplicatePath = descriptors
            .SelectMany(descriptor => descriptor.Files.Select(file => (descriptor.Name, file.Path)))
            .GroupBy(static item => item.Path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicatePath is not null)
        {
            throw new InvalidOperationException(
                $"Client asset path '{duplicatePath.Key}' is owned by more than one package: " +
                $"{string.Join(", ", duplicatePath.Select(static item => item.Name))}.");
        }

        _byName = descriptors.ToDictionary(
            static descriptor => descriptor.Name,
            StringComparer.OrdinalIgnoreCase);
        // All is sorted by ordinal, case-sensitive name, so its order does not depend on the order
        // in which providers were registered.
        All = descriptors.OrderBy(static descriptor => descriptor.Name, StringComparer.Ordinal).ToArray();

        foreach (var descriptor in All)
        {
            foreach (var dependency in descriptor.Dependencies)
            {
                if (!_byName.ContainsKey(dependency))
                {
                    throw new InvalidOperationException(
                        $"Client asset package '{descriptor.Name}' depends on missing package '{dependency}'.");
                }
            }
        }

        // Force full cycle detection at startup instead of waiting for a successful render path.
        foreach (var descriptor in All)
        {
            ResolveDescriptors([descriptor.Name]);
        }
    }

    public IReadOnlyList<ClientAssetDescriptor> All { get; }

    /// <summary>
    /// Null, empty or blank names return null. Other names are trimmed and matched ignoring case.
    /// </summary>
    public ClientAssetDescriptor? Find(string name) =>
        string.IsNullOrWhiteSpace(name) ? null : _byName.GetValueOrDefault(name.Trim());

    public IReadOnlyList<ResolvedClientAsset> Resolve(
        IEnumerable<string> names,
        ClientAssetKind kind,
        ClientAssetDirection direction)
    {
        ArgumentNullException.ThrowIfNull(names);
        if (!Enum.IsDefined(kind) || !Enum.IsDefined(direction))
        {
            throw new ArgumentOutOfRangeException(nameof(kind));
        }

        // Files with Direction Any go out for either direction; Ltr or Rtl files go out only when
        // they match the requested one.
        return
        [
            .. ResolveDescriptors(names)
                .SelectMany(descriptor => descriptor.Files
                    .Where(file =>
                        file.Kind == kind &&
                        (file.Direction == ClientAssetDirection.Any || file.Direction == direction))
                    .Select(file => new ResolvedClientAsset(descriptor.Name, descriptor.Version, file)))
                .DistinctBy(static asset => asset.File.Path, StringComparer.OrdinalIgnoreCase)
        ];
    }

    /// <summary>
    /// Each call starts with fresh sets. The resolved set is shared across all requested names, so
    /// a package reached from several names appears once, at its first position. For example, if
    /// "b" depends on "a", requesting ["b", "a"] yields a, b, and the later "a" is skipped.
    /// </summary>
    private IReadOnlyList<ClientAssetDescriptor> ResolveDescriptors(IEnumerable<string> names)
    {
        var ordered = new List<ClientAssetDescriptor>();
        var resolved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var visiting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var name in names)
        {
            // Null or blank entries are skipped. Unknown names are not skipped: Visit throws for
            // them.
            var normalized = name?.Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                continue;
            }

            Visit(normalized, ordered, resolved, visiting);
        }

        return ordered;
    }

    /// <summary>
    /// Post-order depth-first visit. The visiting set holds the current chain, so re-entering a
    /// name on that chain is a cycle. For a→b→a, visiting is {a, b} when a is reached again, so Add
    /// fails and the method throws at 'a'.
    /// </summary>
    private void Visit(
        string name,
        ICollection<ClientAssetDescriptor> ordered,
        ISet<string> resolved,
        ISet<string> visiting)
    {
        if (resolved.Contains(name))
        {
            return;
        }

        if (!_byName.TryGetValue(name, out var descriptor))
        {
            throw new InvalidOperationException($"Client asset package '{name}' is not registered.");
        }

        if (!visiting.Add(descriptor.Name))
        {
            throw new InvalidOperationException(
                $"Client asset dependency cycle detected at '{descriptor.Name}'.");
        }

        foreach (var dependency in descriptor.Dependencies)
        {
            Visit(dependency, ordered, resolved, visiting);
        }

        // The descriptor joins the output only after all its dependencies have been added, which
        // gives the dependency-first order.
        visiting.Remove(descriptor.Name);
        if (resolved.Add(descriptor.Name))
        {
            ordered.Add(descriptor);
        }
    }

    private static void Validate(ClientAssetDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Names are limited to 100 characters, start with a lowercase letter or digit, and
        // otherwise use only lowercase letters, digits, '.', '_' and '-'.
        if (string.IsNullOrWhiteSpace(descriptor.Name) ||
            descriptor.Name.Length > 100 ||
            !PackageNamePattern().IsMatch(descriptor.Name))
        {
            throw new InvalidOperationException(
                $"Client asset package name '{descriptor.Name}' is invalid.");
        }

        if (string.IsNullOrWhiteSpace(descriptor.Version) ||
            descriptor.Version.Length > 64 ||
            string.IsNullOrWhiteSpace(descriptor.License) ||
            descriptor.License.Length > 100)
        {
            throw new InvalidOperationException(
                $"Client asset package '{descriptor.Name}' has invalid provenance metadata.");
        }

        // Dependency names must follow the same naming rule. Whether they are registered is
        // checked later in the constructor, after all packages are known.
        if (descriptor.Dependencies is null ||
            descriptor.Dependencies.Any(static dependency =>
                string.IsNullOrWhiteSpace(dependency) ||
                dependency.Length > 100 ||
                !PackageNamePattern().IsMatch(dependency)))
        {
            throw new InvalidOperationException(
                $"Client asset package '{descriptor.Name}' has an invalid dependency.");
        }

        if (descriptor.Files is not { Count: > 0 })
        {
            throw new InvalidOperationException(
                $"Client asset package '{descriptor.Name}' has no renderable files.");
        }

        foreach (var file in descriptor.Files)
        {
            if (!IsLocalPath(file.Path))
            {
                throw new InvalidOperationException(
                    $"Client asset '{descriptor.Name}' contains a non-local or unsafe path.");
            }

            // Media is optional. When it is present, only control characters make it invalid.
            if (!Enum.IsDefined(file.Kind) ||
                !Enum.IsDefined(file.Direction) ||
                file.Media?.Any(char.IsControl) == true)
            {
                throw new InvalidOperationException(
                    $"Client asset '{descriptor.Name}' contains invalid file metadata.");
            }
        }
    }

    /// <summary>
    /// Accepts only root-relative paths such as "/lib/site.css". It rejects protocol-relative
    /// "//host/x", query strings, fragments and characters outside the path pattern. "/lib/../x.js"
    /// passes the regex, but splitting it yields a ".." segment, so the method returns false.
    /// </summary>
    private static bool IsLocalPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) ||
            path.Length > 1000 ||
            !path.StartsWith('/') ||
            path.StartsWith("//", StringComparison.Ordinal) ||
            path.Contains('?') ||
            path.Contains('#') ||
            path.Any(char.IsControl) ||
            !LocalPathPattern().IsMatch(path))
        {
            return false;
        }

        return !path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(static segment => segment is "." or "..");
    }

    /// <summary>
    /// Copies the dependencies and files into new arrays and copies each file with an empty
    /// with-expression. Later changes a provider makes to its own collections or file objects
    /// therefore do not reach the registry.
    /// </summary>
    private static ClientAssetDescriptor Freeze(ClientAssetDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        return descriptor with
        {
            Dependencies = descriptor.Dependencies?.ToArray() ??
                throw new InvalidOperationException(
                    $"Client asset package '{descriptor.Name}' has a null dependency collection."),
            Files = descriptor.Files?.Select(static file => file with { }).ToArray() ??
                throw new InvalidOperationException(
                    $"Client asset package '{descriptor.Name}' has a null file collection.")
        };
    }

    [GeneratedRegex("^[a-z0-9][a-z0-9._-]*$", RegexOptions.CultureInvariant)]
    private static partial Regex PackageNamePattern();

    [GeneratedRegex("^/[A-Za-z0-9._/-]+$", RegexOptions.CultureInvariant)]
    private static partial Regex LocalPathPattern();
}
