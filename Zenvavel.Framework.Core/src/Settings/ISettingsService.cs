using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Settings;

/// <summary>Reads and stores settings documents.</summary>
public interface ISettingsService
{
    /// <summary>The stored document, or a new default instance when none is stored; never null.</summary>
    Task<T> GetAsync<T>(CancellationToken cancellationToken = default)
        where T : class, ISettings, new();

    /// <summary>Validates and stores the document; an invalid document is refused.</summary>
    Task<Result> SaveAsync<T>(T settings, CancellationToken cancellationToken = default)
        where T : class, ISettings, new();
}
