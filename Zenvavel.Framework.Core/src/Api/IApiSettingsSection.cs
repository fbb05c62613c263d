using System.Text.Json;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Framework.Core.Api;

/// <summary>A settings document exposed over the settings API.</summary>
public interface IApiSettingsSection
{
    ApiSettingsSectionDescriptor Descriptor { get; }

    /// <summary>The form the values are edited with.</summary>
    SettingsSchema Schema { get; }

    IReadOnlyList<SettingsActionDescriptor> Actions { get; }

    /// <summary>The current values, keyed by field name; sensitive values are left out.</summary>
    ValueTask<object> ReadAsync(IServiceProvider services, CancellationToken cancellationToken = default);

    /// <summary>Applies the fields present in <paramref name="payload"/>, validates and stores the document.</summary>
    ValueTask<Result> WriteAsync(IServiceProvider services, JsonElement payload, CancellationToken cancellationToken = default);

    ValueTask<Result<SettingsActionResult>> ExecuteAsync(
        IServiceProvider services, string actionId, JsonElement input, CancellationToken cancellationToken = default);
}
