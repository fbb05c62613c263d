using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Infrastructure.Settings;

/// <summary>
/// The fallback settings service: answers every request with a new, default instance of the requested settings.
/// </summary>
internal sealed class NullSettingsService(ILogger<NullSettingsService> logger) : ISettingsService
{
    /// <summary>
    /// Each call returns a new default instance, so a caller that changes its copy never changes
    /// what another caller receives.
    /// </summary>
    public Task<T> GetAsync<T>(CancellationToken cancellationToken = default)
        where T : class, ISettings, new()
    {
        return Task.FromResult(new T());
    }

    /// <summary>There is no store behind this service, so a save is refused and logged rather than lost silently.</summary>
    public Task<Result> SaveAsync<T>(T settings, CancellationToken cancellationToken = default)
        where T : class, ISettings, new()
    {
        logger.LogWarning("No settings store is registered; {Settings} was not saved.", typeof(T).Name);
        return Task.FromResult(Result.Failure(new Error("settings.unavailable", "تنظیمات ذخیره نشد؛ محل ذخیرهٔ تنظیمات در دسترس نیست.")));
    }
}
