using System.Collections.Concurrent;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>
/// Whether, where and for whom the two extension kinds may be admitted without their VSC seal
/// — the explicit, loud, Development-only exception the loaders follow when an inventory is
/// absent. Plugins are configured under <c>Zenvavel:Plugins:AllowUnsigned</c>, themes under
/// <c>Zenvavel:Themes:AllowUnsigned</c>; the value is either <c>true</c> for every directory of
/// that kind in the environment, or a list of the directory-name ids it names.
/// </summary>
internal sealed class UnsignedModulePolicy
{
    /// <summary>The configuration key for plugins, relative to the configuration root.</summary>
    public const string PluginsConfigurationKey = "Zenvavel:Plugins:AllowUnsigned";

    /// <summary>The configuration key for themes, relative to the configuration root.</summary>
    public const string ThemesConfigurationKey = "Zenvavel:Themes:AllowUnsigned";

    /// <summary>
    /// Set only through Resolve; true lets TryAdmit admit any id, so the id set goes unread.
    /// </summary>
    private readonly bool _allModules;
    /// <summary>
    /// Compares ids without regard to case, so "Foo" in configuration admits a directory named
    /// "foo". Empty whenever the policy is disabled.
    /// </summary>
    private readonly HashSet<string> _ids;

    private UnsignedModulePolicy(
        ExtensionKind kind,
        bool enabled,
        bool allModules,
        HashSet<string> ids,
        string reason)
    {
        Kind = kind;
        IsEnabled = enabled;
        _allModules = allModules;
        _ids = ids;
        Reason = reason;
    }

    /// <summary>The kind of extension this policy governs.</summary>
    public ExtensionKind Kind { get; }

    /// <summary>Whether the exception is active at all — the Development environment was seen.</summary>
    public bool IsEnabled { get; }

    /// <summary>Why the exception is on or off, in words fit for a log line and an error.</summary>
    public string Reason { get; }

    /// <summary>The configuration key this policy was read from.</summary>
    public string ConfigurationKey => ConfigurationKeyFor(Kind);

    /// <summary>
    /// Any kind other than Theme reads as "plugin", matching ConfigurationKeyFor.
    /// </summary>
    private string Noun => Kind == ExtensionKind.Theme ? "theme" : "plugin";

    /// <summary>
    /// Every id this policy admitted, in no particular order, for the host to report once the
    /// loaders have run and every admission has actually happened.
    /// </summary>
    public IReadOnlyCollection<string> Admitted => _admitted.Keys.ToArray();

    /// <summary>
    /// The configuration key for the given kind of extension, relative to the configuration root.
    /// </summary>
    public static string ConfigurationKeyFor(ExtensionKind kind) =>
        kind == ExtensionKind.Theme ? ThemesConfigurationKey : PluginsConfigurationKey;

    /// <summary>
    /// Resolves the policy for one kind of extension in one host environment. Outside
    /// Development the result is always disabled, whatever the configuration says.
    /// </summary>
    public static UnsignedModulePolicy Resolve(
        ExtensionKind kind,
        IConfiguration configuration,
        IHostEnvironment environment)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);

        var key = ConfigurationKeyFor(kind);
        var noun = kind == ExtensionKind.Theme ? "theme" : "plugin";

        // The environment check runs before configuration is read, so no setting can switch the
        // exception on outside Development.
        if (!environment.IsDevelopment())
        {
            return Disabled(
                kind,
                $"the host environment is '{environment.EnvironmentName}'; unsigned {noun}s are " +
                "only ever loaded in Development");
        }

        // Example: ["alpha", "beta"] gives (false, {alpha, beta}); ["alpha", "*"] gives (true, …)
        // because the wildcard ends parsing.
        var (all, ids) = Parse(configuration.GetSection(key));

        // A section that is present but names nothing, such as false or an empty list, is treated
        // the same as an absent one and disables the policy.
        if (!all && ids.Count == 0)
        {
            return Disabled(kind, $"'{key}' does not name it (use an id list, or true for every {noun})");
        }

        return new UnsignedModulePolicy(
            kind,
            enabled: true,
            allModules: all,
            ids,
            all
                ? $"Development + '{key}' allows every {noun}"
                : $"Development + '{key}' names {ids.Count} {noun}(s)");
    }

    /// <summary>
    /// Concurrent because loaders may admit from several threads; the byte value is unused and only
    /// the key set matters. Ids that differ only in case count as one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _admitted =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Admits the directory if the policy allows it, recording the admission for the host's
    /// wiring-time report; otherwise writes the refusal an inventory-bearing failure gets, then
    /// extended with the way this one may be overridden.
    /// </summary>
    public bool TryAdmit(string moduleId, out string? error)
    {
        // Disabled policies are refused here whatever their id set holds, so their Reason always
        // ends up in the error text.
        if (IsEnabled && (_allModules || _ids.Contains(moduleId)))
        {
            // Recorded only once an admission actually happens, so the host's report lists
            // nothing that was never admitted.
            _admitted.TryAdd(moduleId, 0);
            error = null;

            return true;
        }

        error =
            $"The {Noun} '{moduleId}' ships no VSC-signed inventory " +
            $"'.zenvavel-plugin-seal.json', and {Reason}. Publish the package through " +
            "the version-control service to have it signed, or — for local development only — run " +
            $"the host in Development and set \"{ConfigurationKey}\": [ \"{moduleId}\" ].";

        return false;
    }

    /// <summary>
    /// Gives each disabled policy its own empty set, so TryAdmit can always call Contains without a
    /// null check.
    /// </summary>
    private static UnsignedModulePolicy Disabled(ExtensionKind kind, string reason) =>
        new(kind, enabled: false, allModules: false, new HashSet<string>(), reason);

    /// <summary>
    /// Reads an array (or a single scalar) into id strings, and reports whether the section
    /// asked for everything — the boolean spelling of a literal <c>true</c>, or an
    /// <c>"*"</c> entry in either spelling.
    /// </summary>
    private static (bool All, HashSet<string> Ids) Parse(IConfigurationSection section)
    {
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var child in section.GetChildren())
        {
            // The first wildcard found decides the result: the ids collected before it are
            // returned as well but are ignored once All is true.
            AddValue(child.Value, ids, out var all);

            if (all)
            {
                return (true, ids);
            }
        }

        // A scalar spelling (a bare env-var string) lands on the section itself rather than on
        // a numbered child; it is read only while no numbered entries yielded an id.
        if (ids.Count > 0)
        {
            return (false, ids);
        }

        AddValue(section.Value, ids, out var wildcard);

        return (wildcard, ids);
    }

    private static void AddValue(string? value, HashSet<string> ids, out bool wildcard)
    {
        wildcard = false;

        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // One scalar element may itself carry several comma-separated ids or the wildcard.
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // "*" and any casing of "true" both mean every module, e.g. "True" or "TRUE".
            if (part == "*" || (bool.TryParse(part, out var all) && all))
            {
                wildcard = true;

                return;
            }

            // A false entry is dropped rather than kept as an id, so "false" never names a
            // directory called "false".
            if (!bool.TryParse(part, out _))
            {
                ids.Add(part);
            }
        }
    }
}
