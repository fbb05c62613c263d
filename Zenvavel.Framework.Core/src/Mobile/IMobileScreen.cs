using System.Text.Json;
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>
/// A screen a module offers the mobile app. A screen also implements at least one of the kind
/// interfaces (collection, record, upload, dashboard), which say what the app draws.
/// </summary>
public interface IMobileScreen
{
    MobileScreenDescriptor Descriptor { get; }

    IReadOnlyList<MobileScreenAction> Actions { get; }

    /// <summary>Runs the declared action <paramref name="actionId"/> on the selected rows with the app's input.</summary>
    Task<Result<MobileActionOutcome>> ExecuteAsync(IServiceProvider services, string actionId, IReadOnlyList<string> ids,
        JsonElement input, CancellationToken cancellationToken = default);
}
