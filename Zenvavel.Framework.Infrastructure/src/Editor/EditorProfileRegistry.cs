using Zenvavel.Framework.Core.Editor;

namespace Zenvavel.Framework.Infrastructure.Editor;

/// <summary>
/// Every editor profile the registered providers contribute, by name (case-insensitive; a later
/// profile replaces an earlier one of the same name). The default is the "standard" profile, else
/// the first one registered, else a bare profile with the descriptor's own defaults.
/// </summary>
public sealed class EditorProfileRegistry : IEditorProfileRegistry
{
    public const string DefaultProfileName = "standard";

    private readonly Dictionary<string, EditorProfileDescriptor> _byName = new(StringComparer.OrdinalIgnoreCase);

    public EditorProfileRegistry(IEnumerable<IEditorProfileProvider> providers)
    {
        EditorProfileDescriptor? first = null;
        foreach (var profile in providers.SelectMany(provider => provider.GetProfiles()))
        {
            first ??= profile;
            _byName[profile.Name] = profile;
        }

        Default = _byName.GetValueOrDefault(DefaultProfileName)
            ?? (first is null ? null : _byName[first.Name])
            ?? new EditorProfileDescriptor { Name = DefaultProfileName, DisplayName = DefaultProfileName };
    }

    public EditorProfileDescriptor Default { get; }

    public EditorProfileDescriptor? Find(string name)
        => string.IsNullOrWhiteSpace(name) ? null : _byName.GetValueOrDefault(name.Trim());
}
