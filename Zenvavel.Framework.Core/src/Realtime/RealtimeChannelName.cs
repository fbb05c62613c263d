namespace Zenvavel.Framework.Core.Realtime;

/// <summary>
/// The rules for channel names. A channel is dot-separated segments, e.g. "orders.42.status".
/// The first segment is the realm, the prefix one authorizer owns: lowercase letters, digits,
/// '_' and '-', starting with a letter. Later segments may also hold uppercase letters. A channel
/// a client subscribes to has a realm and at least one more segment.
/// </summary>
public static class RealtimeChannelName
{
    public const int DefaultMaxLength = 200;

    public const char Separator = '.';

    private const int MaxPrefixLength = 64;

    public static bool IsValid(string? channel) => IsValid(channel, DefaultMaxLength);

    public static bool IsValid(string? channel, int maxLength)
    {
        if (string.IsNullOrEmpty(channel) || channel.Length > maxLength)
        {
            return false;
        }

        var segments = channel.Split(Separator);
        return IsValidPrefix(segments[0]) && segments.Skip(1).All(IsValidSegment);
    }

    /// <summary>A realm: the lowercase first segment an authorizer claims.</summary>
    public static bool IsValidPrefix(string? prefix) =>
        !string.IsNullOrEmpty(prefix) &&
        prefix.Length <= MaxPrefixLength &&
        char.IsAsciiLetterLower(prefix[0]) &&
        prefix.All(static c => char.IsAsciiLetterLower(c) || char.IsAsciiDigit(c) || c is '_' or '-');

    /// <summary>Splits a valid channel into its realm and the rest; false for a bare realm or an invalid name.</summary>
    public static bool TrySplit(string? channel, out string? realm, out string? rest)
    {
        realm = null;
        rest = null;
        if (!IsValid(channel, int.MaxValue))
        {
            return false;
        }

        var separator = channel!.IndexOf(Separator);
        if (separator < 0)
        {
            return false;
        }

        realm = channel[..separator];
        rest = channel[(separator + 1)..];
        return true;
    }

    private static bool IsValidSegment(string segment) =>
        segment.Length > 0 &&
        segment.All(static c => char.IsAsciiLetterOrDigit(c) || c is '_' or '-');
}
