namespace Zenvavel.Framework.Web.Realtime;

/// <summary>What the server remembers about one connection, for its whole life.</summary>
/// <remarks>
/// Holds the channels the connection has joined and how often it has been refused, so both survive
/// between hub calls on the same connection.
/// </remarks>
internal sealed class RealtimeConnectionState
{
    /// <summary>Where this state lives in <c>HubCallerContext.Items</c>.</summary>
    public const string ItemKey = "zenvavel.realtime.state";

    /// <summary>The channels this connection has joined, compared ordinally.</summary>
    public HashSet<string> Channels { get; } =
        new(StringComparer.Ordinal);

    /// <summary>The principal pinned by the first authenticated subscription.</summary>
    public System.Security.Claims.ClaimsPrincipal? Subject { get; set; }

    public bool HasChannel(string channel) => Channels.Contains(channel);

    /// <summary>How many channel requests this connection has been refused.</summary>
    public int DeniedCount { get; private set; }

    /// <summary>
    /// Counts a refusal and reports whether the connection has now <paramref name="maximum"/> of them.
    /// </summary>
    public bool RecordDenied(int maximum)
    {
        // The count only grows; nothing in this class resets it for the life of the connection.
        DeniedCount = DeniedCount + 1;
        // Uses >= so the call that reaches the maximum returns true, as does every later one. With
        // maximum 3, the third refusal is the first true.
        return DeniedCount >= maximum;
    }
}
