using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStandIn;

/// <summary>The <c>signin</c> command: asks the running stand-in for a session and writes it where the desktop's
/// sign-in leaves it, <c>HOME/.config/QuaraLia/cloud-auth.json</c>, for CloudAuthService (the daemon's too) to read.</summary>
static class SignIn
{
    public static async Task<int> RunAsync(string url, string home, string email, string name)
    {
        using var http = new HttpClient();
        using var response = await http.PostAsJsonAsync(url.TrimEnd('/') + "/api/auth/signin", new { email, displayName = name });
        var session = await response.Content.ReadFromJsonAsync<JsonObject>();
        if (!response.IsSuccessStatusCode || session?["token"] is null)
        {
            Console.Error.WriteLine($"signin: the stand-in answered HTTP {(int)response.StatusCode} {session?["error"]}");
            return 1;
        }

        var path = Path.Combine(home, ".config", "QuaraLia", "cloud-auth.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // CloudAuthService's CloudAuthState in camelCase. A three-part token that is not a protected value is read
        // as it stands; the relay key is a plain GUID for the same reason.
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            jwtToken = (string?)session["token"], userEmail = (string?)session["userEmail"], userId = (string?)session["userId"],
            displayName = (string?)session["displayName"], tokenExpiresAt = (DateTime?)session["expiresAt"], relayKey = Guid.NewGuid().ToString(),
        }, new JsonSerializerOptions { WriteIndented = true }));
        Console.Error.WriteLine($"signin: {email} signed in as profile {session["userId"]}; session written to {path}");
        Console.WriteLine((string?)session["token"]);
        return 0;
    }
}
