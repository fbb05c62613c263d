using Zenvavel.Framework.Core.Settings;
using Zenvavel.Framework.Infrastructure.Logging;

namespace Zenvavel.Framework.Web.Logging;

/// <summary>
/// What the system-log sink captures right now: on or off, the lowest level, and the quiet categories
/// held to warnings. Loaded from <see cref="SystemLogSettings"/> at start and replaced when they are saved.
/// </summary>
public sealed class SystemLogPolicy(IHostEnvironment environment)
{
    private volatile Snapshot _current = new(false, DefaultLevel(environment), []);

    /// <summary>The level capture uses when the settings name none: Information in Development, Warning elsewhere.</summary>
    public LogLevel EnvironmentDefaultLevel => DefaultLevel(environment);

    public Snapshot Current => _current;

    public void Apply(SystemLogSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        _current = new Snapshot(
            settings.Enabled,
            settings.MinimumLevel ?? EnvironmentDefaultLevel,
            [.. (settings.QuietCategories ?? []).Where(category => !string.IsNullOrWhiteSpace(category)).Select(category => category.Trim())]);
    }

    /// <summary>Whether an entry of <paramref name="category"/> at <paramref name="level"/> is captured.</summary>
    public bool Captures(string category, LogLevel level)
    {
        var current = _current;
        if (!current.Enabled || level == LogLevel.None || level < current.MinimumLevel)
        {
            return false;
        }

        // A quiet category (or one under it, "A.B" covers "A.B.C") only gives warnings and above.
        return level >= LogLevel.Warning || !current.QuietCategories.Any(quiet =>
            category.Equals(quiet, StringComparison.OrdinalIgnoreCase)
            || category.StartsWith(quiet + ".", StringComparison.OrdinalIgnoreCase));
    }

    private static LogLevel DefaultLevel(IHostEnvironment environment) =>
        environment.IsDevelopment() ? LogLevel.Information : LogLevel.Warning;

    public sealed record Snapshot(bool Enabled, LogLevel MinimumLevel, IReadOnlyList<string> QuietCategories);
}

/// <summary>Applies the stored system-log settings once the host starts; before installation they can't be read and capture stays off.</summary>
internal sealed class SystemLogPolicyLoader(SystemLogPolicy policy, IServiceScopeFactory scopes) : IHostedService
{
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            if (scope.ServiceProvider.GetService<ISettingsService>() is { } settings)
            {
                policy.Apply(await settings.GetAsync<SystemLogSettings>(cancellationToken).ConfigureAwait(false));
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Logged nowhere on purpose: this is the log's own configuration, and capture stays off.
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
