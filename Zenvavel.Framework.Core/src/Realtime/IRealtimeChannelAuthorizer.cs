using Microsoft.AspNetCore.SignalR;

namespace Zenvavel.Framework.Core.Realtime;

/// <summary>Decides who may subscribe to the channels of one realm; each realm has exactly one owner.</summary>
public interface IRealtimeChannelAuthorizer
{
    /// <summary>The realm (first channel segment) this authorizer owns.</summary>
    string Prefix { get; }

    Task<bool> AuthorizeAsync(HubCallerContext context, string channel);
}
