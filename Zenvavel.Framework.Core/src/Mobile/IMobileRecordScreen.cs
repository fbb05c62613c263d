using System.Text.Json;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A screen showing and editing one record at a time.</summary>
public interface IMobileRecordScreen : IMobileScreen
{
    /// <summary>A new record's form, filled with <paramref name="values"/>.</summary>
    Task<Result<MobileRecordDetail>> NewAsync(IServiceProvider services, IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken = default);

    Task<Result<MobileRecordDetail>> GetAsync(IServiceProvider services, string id, CancellationToken cancellationToken = default);

    /// <summary>Creates the record when <paramref name="id"/> is null, otherwise updates it.</summary>
    Task<Result<MobileRecordDetail>> SaveAsync(IServiceProvider services, string? id, JsonElement payload,
        CancellationToken cancellationToken = default);
}
