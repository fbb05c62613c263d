/*
 * Two settings sections exposed through the settings API, each binding a settings type to a key, a
 * title, a description, a guarding permission and a sort order. The security section wraps the
 * base write. It first reads the submitted address list from the raw JSON and checks the caller's
 * remote address against it. Only if that passes does it hand the save to the base class, and only
 * after a successful save does it ask the live security policy to refresh. Every service is
 * resolved optionally, so a missing one just skips its step.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Zenvavel.Framework.Core.Api;
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Api.Api;

internal sealed class ApiSettingsApiSection : SettingsApiSection<ApiSettings>
{
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key = "api",
        Title = "تنظیمات API",
        Description = "فعال بودن سرویس، نمایش مستندات، طول عمر توکن دسترسی و کران‌های صفحه‌بندی.",
        ReadPermission = "admin.api.manage",
        WritePermission = "admin.api.manage",
        Order = 10
    };
}

internal sealed class ApiSecuritySettingsApiSection : SettingsApiSection<ApiSecuritySettings>
{
    /// <summary>
    /// Order 11 places this section directly after the general API section, which uses 10.
    /// </summary>
    public override ApiSettingsSectionDescriptor Descriptor { get; } = new()
    {
        Key = "api-security",
        Title = "امنیت و اتصال API",
        Description = "مبدأهای مجاز (CORS)، سقف نرخ درخواست، نشانی‌های مجاز و نشست‌های تازه‌شونده.",
        ReadPermission = "admin.api.manage",
        WritePermission = "admin.api.manage",
        Order = 11
    };

    // Refuses an address list that would lock the caller out, and republishes
    // the live security snapshot after a successful save.
    public override async ValueTask<Result> WriteAsync(
        IServiceProvider services,
        System.Text.Json.JsonElement payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);

        // Null means the payload has no address array. An empty array also skips the check,
        // because the count is zero.
        var addresses = FindAddresses(payload);
        if (addresses is { Count: > 0 }
            && services.GetService(typeof(IHttpContextAccessor)) is IHttpContextAccessor httpContextAccessor)
        {
            // Without a current HTTP context or a known remote address the check is skipped and
            // the write proceeds.
            var remoteAddress = httpContextAccessor.HttpContext?.Connection.RemoteIpAddress;
            if (remoteAddress is not null && !IpAddressMatcher.Matches(remoteAddress, addresses))
            {
                // The failure is returned before the base write runs, so nothing from this payload
                // is saved.
                return Result.Failure(new Error("api.security.self_lockout",
                    $"نشانی فعلی شما ({remoteAddress}) در فهرست نیست؛ با ذخیرهٔ این فهرست دسترسی خودتان به API قطع می‌شود."));
            }
        }

        var result = await base.WriteAsync(services, payload, cancellationToken).ConfigureAwait(false);
        if (result.IsFailure)
        {
            return result;
        }

        // Refresh runs only after a successful save. Any error other than cancellation is logged
        // and swallowed, and the success result is still returned because the settings are already
        // stored.
        if (services.GetService(typeof(IApiSecurityPolicyAccessor)) is IApiSecurityPolicyAccessor accessor)
        {
            try
            {
                // A cancellation here propagates to the caller even though the save has already
                // completed.
                await accessor.RefreshAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                if (services.GetService(typeof(ILogger<ApiSecuritySettingsApiSection>)) is ILogger log)
                {
                    log.LogWarning(exception,
                        "API security settings were saved but the live snapshot could not be republished; it will refresh on its own shortly.");
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Reads the submitted address list from the payload, or <c>null</c> when the
    /// payload carries none.
    /// </summary>
    private static List<string>? FindAddresses(System.Text.Json.JsonElement payload)
    {
        // A non-object payload, such as an array or null, yields null, so no lockout check takes
        // place.
        if (payload.ValueKind != System.Text.Json.JsonValueKind.Object)
        {
            return null;
        }

        foreach (var property in payload.EnumerateObject())
        {
            // The name is matched case-insensitively, so a camel-cased "allowedIpAddresses" also
            // matches. A same-named property that is not an array is ignored and the search
            // continues.
            if (string.Equals(property.Name, "AllowedIpAddresses", StringComparison.OrdinalIgnoreCase)
                && property.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                return property.Value.EnumerateArray()
                    .Where(entry => entry.ValueKind == System.Text.Json.JsonValueKind.String)
                    .Select(entry => entry.GetString())
                    .Where(entry => !string.IsNullOrWhiteSpace(entry))
                    .ToList()!;
            }
        }

        return null;
    }
}
