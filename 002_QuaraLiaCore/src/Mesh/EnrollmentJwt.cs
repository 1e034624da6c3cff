/*
 * Reads a profile id from a JWT's payload segment. The second dot-separated part is
 * base64url-decoded and parsed as JSON, and the first non-empty string claim among nameid, the
 * nameidentifier URI and sub is returned. Any malformed input yields null.
 */
using System;
using System.Text.Json;

namespace QuaraLia.Core.Mesh;

public static class EnrollmentJwt
{
    private const string NameIdUri = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";

    public static string? ExtractProfileId(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return null;

        var parts = jwt.Split('.');
        if (parts.Length < 2) return null;

        try
        {
            using var payload = JsonDocument.Parse(Base64UrlDecode(parts[1]));
            var root = payload.RootElement;
            return GetStringClaim(root, "nameid")
                ?? GetStringClaim(root, NameIdUri)
                ?? GetStringClaim(root, "sub");
        }
        catch
        {
            // Bad base64 or JSON lands here, so callers only ever see null.
            return null;
        }
    }

    private static string? GetStringClaim(JsonElement root, string name)
    {
        if (root.ValueKind == JsonValueKind.Object
            && root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            // An empty string counts as missing, so the ?? chain moves on to the next claim.
            return string.IsNullOrEmpty(text) ? null : text;
        }
        return null;
    }

    private static byte[] Base64UrlDecode(string segment)
    {
        var s = segment.Replace('-', '+').Replace('_', '/');
        // This restores the stripped padding. For example, a 6-character segment has remainder 2
        // and becomes 8 characters with "==".
        switch (s.Length % 4)
        {
            case 2: s += "==";   break;
            case 3: s += "=";    break;
            default: break;
        }
        return Convert.FromBase64String(s);
    }
}
