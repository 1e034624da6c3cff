/*
 * Classifies IP addresses and host strings as local or private. IsPrivateAddress takes a broad
 * view that includes link-local, zero-prefixed and unique-local ranges. IsLoopbackOrPrivateUse
 * accepts only loopback and private-use ranges, and IsPrivateHost parses a literal and defers to
 * the broad check.
 */
using System.Net;
using System.Net.Sockets;

namespace QuaraLia.Core.Mesh;

internal static class PrivateNetworkGuard
{
    public static bool IsPrivateAddress(IPAddress ip)
    {
        // Unwraps ::ffff:a.b.c.d so that IPv4-mapped addresses are judged by their IPv4 octets.
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        Span<byte> bytes = stackalloc byte[16];
        // An address that cannot be written out counts as private here, while
        // IsLoopbackOrPrivateUse counts the same case as not private.
        if (!ip.TryWriteBytes(bytes, out int written))
            return true;

        if (written == 4)
        {
            if (bytes[0] == 10) return true;
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
            if (bytes[0] == 192 && bytes[1] == 168) return true;
            if (bytes[0] == 169 && bytes[1] == 254) return true;
            if (bytes[0] == 100 && (bytes[1] & 192) == 64) return true;
            if (bytes[0] == 127) return true;
            if (bytes[0] == 0) return true;
            return false;
        }
        else
        {
            if (ip.Equals(IPAddress.IPv6Loopback)) return true;
            if (ip.IsIPv6LinkLocal) return true;
            if (ip.IsIPv6SiteLocal) return true;
            if (bytes[0] == 0xfc || bytes[0] == 0xfd) return true;
            return false;
        }
    }

    /// <summary>
    /// True for loopback + private-use ranges only (127.0.0.0/8, 10/8,
    /// 172.16/12, 192.168/16, 100.64.0.0/10) and the IPv6 loopback ::1.
    /// Excludes link-local (169.254.0.0/16 — AWS/GCP/Azure metadata lives there)
    /// and IPv6 ULA (fc00::/7).
    /// </summary>
    public static bool IsLoopbackOrPrivateUse(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();
        Span<byte> bytes = stackalloc byte[16];
        if (!ip.TryWriteBytes(bytes, out int written))
            return false;
        if (written == 4)
        {
            if (bytes[0] == 127) return true;
            if (bytes[0] == 10) return true;
            if (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31) return true;
            if (bytes[0] == 192 && bytes[1] == 168) return true;
            if (bytes[0] == 100 && (bytes[1] & 192) == 64) return true;
            return false;
        }
        return ip.Equals(IPAddress.IPv6Loopback);
    }

    public static bool IsPrivateHost(string host)
    {
        // Only these exact strings take the shortcut; any other name that is not an IP literal
        // returns false, so no DNS lookup happens.
        if (host == "localhost" || host == "127.0.0.1" || host == "::1")
            return true;
        if (!IPAddress.TryParse(host, out var ip))
            return false;
        return IsPrivateAddress(ip);
    }
}
