/*
 * Adds message threads to a screen: it can read a page of a row's messages, mark the thread read
 * and post a reply.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A collection or record screen whose rows open a message thread.</summary>
public interface IMobileThreadScreen : IMobileScreen
{
    Task<Result<MobileThreadPage>> GetThreadAsync(
        IServiceProvider services,
        string id,
        MobileThreadQuery query,
        CancellationToken cancellationToken = default);

    Task<Result> MarkThreadReadAsync(IServiceProvider services, string id, CancellationToken cancellationToken = default);

    /// <summary>
    /// When the posted message leaves Internal unset, MobileThreadSend counts it as an internal
    /// note, not a reply.
    /// </summary>
    Task<Result<MobileThreadMessage>> SendAsync(IServiceProvider services, string id, MobileThreadSend message,
        CancellationToken cancellationToken = default);
}
