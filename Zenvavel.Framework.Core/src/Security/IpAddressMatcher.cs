using System.Net;
using System.Net.Sockets;

namespace Zenvavel.Framework.Core.Security;

/// <summary>
/// Matches client addresses against allow-lists of single addresses and CIDR ranges (IPv4 and IPv6).
/// IPv4-mapped IPv6 addresses are compared in their IPv4 form.
/// </summary>
public static class IpAddressMatcher
{
    /// <summary>Whether <paramref name="address"/> falls in any valid entry; false for a null address.</summary>
    public static bool Matches(IPAddress? address, IEnumerable<string>? entries)
    {
        if (address is null || entries is null)
        {
            return false;
        }

        IPAddress candidate = Unmap(address);
        foreach (string entry in entries)
        {
            if (TryParseEntry(entry, out IPAddress? network, out int prefix) && InRange(candidate, network!, prefix))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>The IPv4 form of an IPv4-mapped IPv6 address; any other address unchanged.</summary>
    public static IPAddress Unmap(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    /// <summary>Whether <paramref name="entry"/> is an address or a CIDR range.</summary>
    public static bool IsValidEntry(string? entry) => TryParseEntry(entry, out _, out _);

    /// <summary>
    /// The canonical form of an entry: a plain address, or <c>network/prefix</c> with the host bits cleared;
    /// null when the entry is invalid.
    /// </summary>
    public static string? Normalize(string? entry)
    {
        if (!TryParseEntry(entry, out IPAddress? network, out int prefix))
        {
            return null;
        }

        int bits = network!.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        return prefix == bits ? network.ToString() : $"{Mask(network, prefix)}/{prefix}";
    }

    private static bool TryParseEntry(string? entry, out IPAddress? network, out int prefix)
    {
        network = null;
        prefix = 0;
        if (string.IsNullOrWhiteSpace(entry))
        {
            return false;
        }

        string text = entry.Trim();
        int slash = text.IndexOf('/', StringComparison.Ordinal);
        if (!IPAddress.TryParse(slash < 0 ? text : text[..slash], out IPAddress? parsed))
        {
            return false;
        }

        parsed = Unmap(parsed);
        int bits = parsed.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        prefix = bits;
        if (slash >= 0 && (!int.TryParse(text[(slash + 1)..], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out prefix) || prefix > bits))
        {
            return false;
        }

        network = parsed;
        return true;
    }

    private static bool InRange(IPAddress address, IPAddress network, int prefix) =>
        address.AddressFamily == network.AddressFamily && Mask(address, prefix).Equals(Mask(network, prefix));

    private static IPAddress Mask(IPAddress address, int prefix)
    {
        byte[] bytes = address.GetAddressBytes();
        for (int index = 0; index < bytes.Length; index++)
        {
            int keep = Math.Clamp(prefix - (index * 8), 0, 8);
            bytes[index] &= (byte)(0xFF << (8 - keep));
        }

        return new IPAddress(bytes);
    }
}
