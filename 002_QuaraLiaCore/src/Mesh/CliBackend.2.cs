using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Options record for building a backend. A null DangerouslySkipPermissions leaves the choice to
/// whoever maps this onto the constructor, which itself defaults to false.
/// </summary>
public sealed record CliBackendOptions
{
    public string? WorkingDirectory { get; init; }
    public string? Model { get; init; }
    public string? SystemPrompt { get; init; }
    public bool AppendSystemPrompt { get; init; } = true;
    public IReadOnlyList<string>? DisallowedTools { get; init; }
    public bool? DangerouslySkipPermissions { get; init; }
}

/// <summary>
/// Extracts the profile-id from an enrollment JWT.
///
/// Decoder is pure (no signature verification): downstream callers MUST
/// treat the result as a hint, not a security primitive.
/// </summary>
public static class EnrollmentJwt
{
    private const string NameIdUri =
        "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier";

    /// <summary>
    /// Returns the profile-id claim, or null on any decode/parse failure.
    /// Claim preference: <c>nameid</c> → standard nameidentifier URI → <c>sub</c>.
    /// </summary>
    public static string? ExtractProfileId(string? jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt)) return null;
        var parts = jwt.Split('.');
        // Only the payload segment (index 1) is read, so a token with just two segments is still
        // accepted; the signature is never checked.
        if (parts.Length < 2) return null;

        try
        {
            var bytes = Base64UrlDecode(parts[1]);
            using var doc = JsonDocument.Parse(bytes);
            var root = doc.RootElement;
            return GetStringClaim(root, "nameid")
                ?? GetStringClaim(root, NameIdUri)
                ?? GetStringClaim(root, "sub");
        }
        catch
        {
            return null;
        }
    }

    private static string? GetStringClaim(JsonElement root, string name)
    {
        if (root.ValueKind != JsonValueKind.Object) return null;
        if (!root.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind != JsonValueKind.String) return null;
        var s = v.GetString();
        // An empty string claim counts as missing, so the ?? chain falls through to the next claim
        // name.
        return string.IsNullOrEmpty(s) ? null : s;
    }

    private static byte[] Base64UrlDecode(string segment)
    {
        var s = segment.Replace('-', '+').Replace('_', '/');
        // Base64url drops padding. Length % 4 of 2 needs "==" and 3 needs "=", so "eyJhIjoxfQ" (10
        // chars) becomes 12. A remainder of 1 gets no padding and makes FromBase64String throw,
        // which the caller turns into null.
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        return Convert.FromBase64String(s);
    }
}
