/*
 * Reduces a JSON credentials file to three flags: whether the "claudeAiOauth" object holds a
 * non-empty access token string, whether it holds a non-empty refresh token string, and whether
 * the access token's expiry has passed. A missing file, a missing or non-object "claudeAiOauth"
 * section, or any exception yields the default value, with all three flags false.
 */
using System;
using System.IO;
using System.Text.Json;

namespace QuaraLia.Core.Services;
internal readonly struct UsageTokenState
{
private const int ClockSkewSeconds = 30;
public static string CredentialsPath { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", ".credentials.json");
public bool HasAccessToken { get; }
public bool HasRefreshToken { get; }
public bool AccessTokenExpired { get; }
private UsageTokenState(bool hasAccessToken, bool hasRefreshToken, bool accessTokenExpired)
{
    HasAccessToken = hasAccessToken;
    HasRefreshToken = hasRefreshToken;
    AccessTokenExpired = accessTokenExpired;
}
public static UsageTokenState Read(string path, DateTime nowUtc)
{
    try
    {
        if (!File.Exists(path))
            return default;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (!doc.RootElement.TryGetProperty("claudeAiOauth", out var oauth) || oauth.ValueKind != JsonValueKind.Object)
            return default;
        bool hasAccess = oauth.TryGetProperty("accessToken", out var accessEl) && accessEl.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(accessEl.GetString());
        bool hasRefresh = oauth.TryGetProperty("refreshToken", out var refreshEl) && refreshEl.ValueKind == JsonValueKind.String && !string.IsNullOrEmpty(refreshEl.GetString());
        // Without a readable "expiresAt" value the token is reported as not expired.
        bool accessTokenExpired = false;
        if (oauth.TryGetProperty("expiresAt", out var expiresEl) && TryReadEpochMs(expiresEl, out long epochMs))
        {
            long nowMs = new DateTimeOffset(nowUtc.ToUniversalTime()).ToUnixTimeMilliseconds();
            // Expiry is brought forward by the 30-second skew, so with nowMs = 1,000,000 an
            // epochMs of 1,030,000 counts as expired but 1,030,001 does not.
            accessTokenExpired = epochMs <= nowMs + ClockSkewSeconds * 1000L;
        }
        return new UsageTokenState(hasAccess, hasRefresh, accessTokenExpired);
    }
    catch (Exception ex)
    {
        CoreDiagnostics.Log("USAGE_TOKEN_READ_ERROR", ex.Message);
        return default;
    }
}
private static bool TryReadEpochMs(JsonElement element, out long epochMs)
{
    switch (element.ValueKind)
    {
        case JsonValueKind.Number:
            return element.TryGetInt64(out epochMs);
        case JsonValueKind.String:
            // The string form must be plain integer text; a failed parse means no expiry is
            // applied.
            return long.TryParse(element.GetString(), out epochMs);
        default:
            epochMs = 0;
            return false;
    }
}
}
