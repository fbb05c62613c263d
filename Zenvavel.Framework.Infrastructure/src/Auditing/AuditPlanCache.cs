using System.Collections.Concurrent;
using System.Reflection;
using Zenvavel.Framework.Core.Auditing;

namespace Zenvavel.Framework.Infrastructure.Auditing;

/// <summary>
/// Resolves and memoizes an <see cref="AuditPlan"/> per CLR entity type. Resolution walks the type's
/// properties, so it runs once per type and then answers from a concurrent cache.
/// </summary>
public sealed class AuditPlanCache
{
    /// <summary>
    /// Members this layer always excludes. The identity and optimistic-concurrency metadata carry no
    /// meaningful history, and the secrets are excluded outright.
    /// </summary>
    private static readonly HashSet<string> AlwaysIgnored = new(StringComparer.Ordinal)
    {
        "PasswordHash",
        "SecurityStamp",
        "ConcurrencyStamp",
        "NormalizedUserName",
        "NormalizedEmail",
        "NormalizedName",
        "CreatedOnUtc",
        "CreatedById",
        "ModifiedOnUtc",
        "ModifiedById",
        "DeletedOnUtc",
    };

    /// <summary>
    /// Null plans are cached too, so unaudited types are not scanned again. GetOrAdd may run
    /// BuildPlan twice for one type under contention; the result is the same either way.
    /// </summary>
    private readonly ConcurrentDictionary<Type, AuditPlan> _plans = new();

    /// <summary>Gets the memoized plan for an entity type, or <see langword="null"/> when it is not audited.</summary>
    internal AuditPlan? GetPlan(Type entityType)
    {
        ArgumentNullException.ThrowIfNull(entityType);
        return _plans.GetOrAdd(entityType, BuildPlan);
    }

    private static AuditPlan? BuildPlan(Type entityType)
    {
        // Only types carrying AuditedEntityAttribute get a plan; everything else yields null.
        if (entityType.GetCustomAttribute<AuditedEntityAttribute>() is null)
        {
            return null;
        }

        // Copied so per-type additions never change the shared set. Ordinal comparison makes
        // property names case-sensitive.
        var ignored = new HashSet<string>(AlwaysIgnored, StringComparer.Ordinal);
        var masked = new HashSet<string>(StringComparer.Ordinal);
        // Only public instance properties are checked for attributes; the two checks are
        // independent, so a property may land in both sets.
        foreach (var property in entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (property.GetCustomAttribute<AuditIgnoreAttribute>() is not null)
            {
                ignored.Add(property.Name);
            }

            if (property.GetCustomAttribute<AuditMaskAttribute>() is not null)
            {
                masked.Add(property.Name);
            }
        }

        return new AuditPlan
        {
            IgnoredProperties = ignored,
            MaskedProperties = masked,
            Origin = ResolveOrigin(entityType)
        };
    }

    /// <summary>
    /// Derives the attribution string for an entity. A feature entity's namespace carries its module —
    /// <c>.Features.&lt;Module&gt;.</c> yields <c>platform.&lt;module&gt;</c>; any other type falls back to
    /// its assembly name.
    /// </summary>
    private static string ResolveOrigin(Type entityType)
    {
        // Types in the global namespace have no namespace, which leads to the assembly-name
        // fallback.
        var ns = entityType.Namespace ?? string.Empty;
        // Uses the first ".Features." segment. Example: "App.Features.Blog.Domain" yields
        // "platform.blog".
        var marker = ns.IndexOf(".Features.", StringComparison.Ordinal);
        if (marker >= 0)
        {
            var module = ns[(marker + ".Features.".Length)..].Split('.')[0];
            return $"platform.{module.ToLowerInvariant()}";
        }

        // Falls back to "unknown" when the assembly reports no name.
        return entityType.Assembly.GetName().Name is { } name ? name : "unknown";
    }
}
