using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Platform.Features.Api;

/// <summary>
/// "core" must match the ZenvavelApiGroup("core") on controllers such as ReportsApiController for
/// them to fall into this group.
/// </summary>
internal sealed class ApiCoreGroupProvider : IApiGroupProvider
{
    public IEnumerable<ApiGroupDescriptor> GetGroups() =>
    [
        new ApiGroupDescriptor
        {
            SystemName = "core",
            Title = "هستهٔ Zenvavel",
            Description = "سرویس‌های عمومی هستهٔ سامانه: مطالب، صفحات و دسته‌بندی‌ها.",
            Version = "v1",
            Order = 0,
        },
    ];
}
