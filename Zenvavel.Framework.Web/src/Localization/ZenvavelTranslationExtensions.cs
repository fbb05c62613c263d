using System.Reflection;
using Microsoft.Extensions.Caching.Hybrid;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Zenvavel.Framework.Core.Localization;

namespace Zenvavel.Framework.Web.Localization;

/// <summary>
/// Registration helpers for the translatable-text services.
/// </summary>
public static class ZenvavelTranslationExtensions
{
    /// <summary>
    /// Registers the usage recorder (singleton) and the <see cref="ITranslator"/> that
    /// assembles the <see cref="TranslationCatalog"/>s from the registered
    /// <see cref="ITranslationSource"/>s — each in-process and distributed-cached per request
    /// culture; default texts serve as the final fallback. Shared services the host
    /// provides itself are kept; registering it again is a no-op.
    /// </summary>
    internal static IServiceCollection AddZenvavelTranslationCore(this IServiceCollection services)
    {
        // Try* keeps any registration the host made first, so calling this again changes nothing.
        services.TryAddSingleton<ITranslationStringCatalog, TranslationStringCatalog>();
        services.TryAddSingleton<ITranslationUsageRecorder, TranslationUsageRecorder>();
        // It is scoped so each request gets one catalog memo, and it depends on the singleton
        // recorder, which outlives it and gathers keys across requests.
        services.TryAddScoped<ITranslator, Translator>();
        // This lets HybridCache serialize catalogs when a distributed backend is configured.
        services.TryAddSingleton<IHybridCacheSerializer<TranslationCatalog>, TranslationCatalogSerializer>();

        // Only adds a built-in source when no registration of that type exists; the
        // separate built-in types (embedded + file) coexist and merge.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ITranslationSource, EmbeddedTranslationSource>());
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ITranslationSource, FileTranslationSource>());

        return services;
    }

    /// <summary>
    /// Registers the embedded-resource translations of <paramref name="assembly" /> from its
    /// <paramref name="resourceFolder" /> (e.g. <c>Translations/de.json</c>) and makes them
    /// available to the translator (<see cref="EmbeddedTranslationCatalog"/>).
    /// </summary>
    public static IServiceCollection AddZenvavelTranslations(
        this IServiceCollection services,
        Assembly assembly,
        string resourceFolder = "Translations")
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(assembly);
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceFolder);

        // This is a plain AddSingleton, so every call adds another registration and nothing
        // deduplicates them.
        services.AddSingleton(new EmbeddedTranslationCatalog(assembly, resourceFolder));

        return services;
    }

    /// <summary>
    /// Registers a <see cref="ITranslationStringProvider"/> (typically a module's own
    /// software translations) whose keys join the catalog of defined translatable strings.
    /// </summary>
    public static IServiceCollection AddTranslationStrings<TProvider>(this IServiceCollection services)
        where TProvider : class, ITranslationStringProvider
    {
        ArgumentNullException.ThrowIfNull(services);

        // TryAddEnumerable dedupes by implementation type, so registering the same provider type
        // twice yields one registration.
        services.TryAddEnumerable(ServiceDescriptor.Singleton<ITranslationStringProvider, TProvider>());

        return services;
    }

    /// <summary>
    /// Registers an additional, deployer-provided <see cref="ITranslationSource"/>
    /// (database, CMS, other assembly, ...). Sources are queried per request culture in order
    /// of their <see cref="ITranslationSource.Order"/>; higher numbers override lower ones.
    /// </summary>
    public static IServiceCollection AddTranslationSource<TSource>(this IServiceCollection services)
        where TSource : class, ITranslationSource
    {
        ArgumentNullException.ThrowIfNull(services);

        // It is scoped like the built-in sources, and adding the same type twice still registers
        // it once.
        services.TryAddEnumerable(ServiceDescriptor.Scoped<ITranslationSource, TSource>());

        return services;
    }
}
