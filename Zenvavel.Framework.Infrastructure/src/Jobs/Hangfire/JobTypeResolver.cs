using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Jobs;

namespace Zenvavel.Framework.Infrastructure.Jobs.Hangfire;

/// <summary>
/// Maps job types to the stable names stored in Hangfire's job records, and back again.
/// </summary>
public sealed class JobTypeResolver
{
    private readonly IOptions<JobsOptions> _options;
    private readonly ConcurrentDictionary<string, Type> _byName;
    private readonly ConcurrentDictionary<Type, string> _byType;

    public JobTypeResolver(IOptions<JobsOptions> options)
    {
        _options= options;
        _byName= new ConcurrentDictionary<string, Type>(StringComparer.Ordinal);
        _byType= new ConcurrentDictionary<Type, string>();
    }

    /// <summary>
    /// The name under which a job type's work is recorded. Taken from <see cref="JobNameAttribute"/> when
    /// present, otherwise derived from the type's full name and assembly so it is unique across the host.
    /// </summary>
    public string GetName(Type jobType)
    {
        ArgumentNullException.ThrowIfNull(jobType);
        // Cached per type for the life of the resolver. Under contention the factory may run more
        // than once, but it always derives the same name for a type, so every caller sees one
        // value.
        return _byType.GetOrAdd(jobType, static type =>
        {
            string? name= type.GetCustomAttribute<JobNameAttribute>(inherit: false)?.Name;
            // A blank or whitespace-only declared name is treated as absent and falls back to the
            // derived name.
            if (!string.IsNullOrWhiteSpace(name)) {
                return name;
            }
            // For example, type My.Jobs.Cleanup in assembly My.Jobs is recorded as
            // "My.Jobs.Cleanup, My.Jobs".
            return $"{type.FullName}, {type.Assembly.GetName().Name}";
        });
    }

    /// <summary>
    /// The name to show a person: the declared display name if one exists, otherwise the job name itself.
    /// If the job type no longer exists the job name is returned unchanged, so the record stays readable.
    /// </summary>
    public string GetDisplayName(string jobName)
    {
        if (string.IsNullOrWhiteSpace(jobName)) {
            return string.Empty;
        }

        return TryResolve(jobName, out Type? jobType)
            ? jobType!.GetCustomAttribute<JobDisplayNameAttribute>(inherit: false)?.DisplayName ?? jobName
            : jobName;
    }

    /// <summary>Resolves a job name to its type, using <see cref="JobsOptions.TypeAliases"/> when the recorded name predates a rename.</summary>
    public Type Resolve(string jobName)
    {
        return TryResolve(jobName, out Type? jobType)
            ? jobType!
            : throw new InvalidOperationException($"No job type is registered under the name '{jobName}'. If the type was renamed, map " +
                "the old name to the new one in Zenvavel:Jobs:TypeAliases.");
    }

    public bool TryResolve(string jobName, out Type? jobType)
    {
        jobType= null;
        if (string.IsNullOrWhiteSpace(jobName)) {
            return false;
        }

        // An alias is applied once. If its target is itself an alias, that target is not followed.
        // Blank alias values are ignored.
        string resolvedName= _options.Value.TypeAliases.TryGetValue(jobName, out string? aliased) && !string.IsNullOrWhiteSpace(aliased)
            ? aliased
            : jobName;

        // Keyed by the name after aliasing, so several old names pointing at one type share an
        // entry. A lookup that fails is not cached, so an unknown name repeats the full search on
        // every call.
        if (_byName.TryGetValue(resolvedName, out Type? cached)) {
            jobType= cached;
            return true;
        }

        // Type.GetType only succeeds when the named assembly can be loaded. Search is the fallback
        // when it cannot.
        Type? resolved= Type.GetType(resolvedName, throwOnError: false) ?? Search(resolvedName);
        if (resolved is null) {
            return false;
        }

        _byName[resolvedName]= resolved;
        jobType= resolved;
        return true;
    }

    // A job name is "Full.Type.Name, Assembly.Name". Either half may be missing or stale: the type may have
    // moved assembly, and the assembly may have been folded into another one for a single-app deployment.
    private static Type? Search(string name)
    {
        // Only the part before the first comma is compared with FullName. The whole name is
        // compared with declared job names. "My.Jobs.Cleanup, Old.Assembly" therefore matches
        // My.Jobs.Cleanup in whichever loaded assembly comes first.
        string typeName= name.Split(',', 2)[0].Trim();
        foreach (AssemblyLoadContext context in AssemblyLoadContext.All) {
            foreach (Assembly assembly in context.Assemblies) {
                if (assembly.IsDynamic) {
                    continue;
                }

                Type[] types;
                try {
                    types= assembly.GetTypes();
                } catch (ReflectionTypeLoadException ex) {
                    // Keeps the types that did load. The unloadable entries are null and are
                    // dropped.
                    types= ex.Types.OfType<Type>().ToArray();
                } catch (FileNotFoundException) {
                    continue;
                }

                foreach (Type type in types) {
                    // Abstract types and interfaces cannot be created as jobs, so they never
                    // match.
                    if (type.IsAbstract || type.IsInterface) {
                        continue;
                    }
                    if (string.Equals(type.FullName, typeName, StringComparison.Ordinal)
                        || string.Equals(type.GetCustomAttribute<JobNameAttribute>(inherit: false)?.Name, name, StringComparison.Ordinal)) {
                        return type;
                    }
                }
            }
        }

        return null;
    }
}
