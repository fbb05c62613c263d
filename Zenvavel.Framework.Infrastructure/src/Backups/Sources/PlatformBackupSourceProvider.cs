/*
 * Gathers the five platform backup sources, each injected through the constructor, and hands them
 * out from GetSources in a fixed sequence: database, media, extensions, configuration, then
 * application. The provider only holds references to the injected instances and adds no state or
 * logic of its own.
 */
using System.Collections;
using Microsoft.Extensions.Options;
using Zenvavel.Framework.Core.Backups;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Options;

namespace Zenvavel.Framework.Infrastructure.Backups.Sources;

/// <summary>
/// The platform's own parts: what a site operator recognises as "my site", exposed
/// through <see cref="IBackupSourceProvider"/> in a fixed order.
/// </summary>
internal sealed class PlatformBackupSourceProvider : IBackupSourceProvider
{
    private readonly DatabaseBackupSource _database;
    private readonly MediaBackupSource _media;
    private readonly ExtensionsBackupSource _extensions;
    private readonly ConfigurationBackupSource _configuration;
    private readonly ApplicationBackupSource _application;

    public PlatformBackupSourceProvider(
        DatabaseBackupSource database,
        MediaBackupSource media,
        ExtensionsBackupSource extensions,
        ConfigurationBackupSource configuration,
        ApplicationBackupSource application)
    {
        _database = database;
        _media = media;
        _extensions = extensions;
        _configuration = configuration;
        _application = application;
    }

    /// <summary>
    /// An iterator, so each enumeration yields the same five instances again, lazily and in the
    /// order of the yield statements below.
    /// </summary>
    public IEnumerable<IBackupSource> GetSources()
    {
        yield return _database;
        yield return _media;
        yield return _extensions;
        yield return _configuration;
        yield return _application;
    }
}
