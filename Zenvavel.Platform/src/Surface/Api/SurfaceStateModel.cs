using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Zenvavel.Framework.Core.Surface;

namespace Zenvavel.Platform.Features.Surface.Api;

/// <summary>وضعیت فعلی سطح سرویس‌دهی.</summary>
public sealed record SurfaceStateModel(
    SiteSurfaceMode Mode,
    bool PublicSiteEnabled,
    bool PanelsEnabled,
    bool ApiEnabled,
    bool RedirectRootToPanel,
    IReadOnlyList<string> AvailableModes);

/// <summary>درخواست به‌روزرسانی سطح سرویس‌دهی.</summary>
public sealed record SurfaceUpdateRequest
{
    /// <summary>
    /// Required cannot detect a missing value type, since an omitted Mode binds to the enum
    /// default; the required keyword is what forces the JSON to contain it.
    /// </summary>
    [Required]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public required SiteSurfaceMode Mode { get; init; }

    /// <summary>
    /// فقط وقتی اعمال می‌شود که مقدار داشته باشد؛ در غیر این صورت مقدار قبلی حفظ می‌شود.
    /// </summary>
    public bool? RedirectRootToPanel { get; init; }
}
