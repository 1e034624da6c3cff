using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// WebFetch: GETs an http(s) URL and returns its body as text — HTML reduced to its readable text
/// (scripts, styles and tags dropped, entities decoded) — capped at 100 000 characters.
/// </summary>
public sealed class WebFetchTool : ITool
{
    private const int MaxChars = 100_000;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly Regex ScriptOrStyle = new(@"<(script|style|noscript)[^>]*>.*?</\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BlockTag = new(@"<(br|/p|/div|/li|/h[1-6]|/tr)[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AnyTag = new(@"<[^>]+>", RegexOptions.Compiled);
    private static readonly Regex BlankLines = new(@"\n\s*\n\s*\n+", RegexOptions.Compiled);

    public string Name => "WebFetch";
    public string Description =>
        "Fetches a web page (http or https) and returns its readable text; HTML markup is removed. " +
        "Output is capped at 100000 characters.";
    public string ParametersSchemaJson => """
    {
      "type": "object",
      "properties": {
        "url": { "type": "string", "description": "The http(s) URL to fetch." }
      },
      "required": ["url"]
    }
    """;

    public async Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext ctx, CancellationToken ct)
    {
        if (!ToolPaths.TryGetString(args, "url", out var url) || string.IsNullOrWhiteSpace(url))
            return ToolExecutionResult.Error("Missing required parameter 'url'.");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return ToolExecutionResult.Error("Only absolute http(s) URLs can be fetched: " + url);
        try
        {
            using var response = await Http.GetAsync(uri, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            if (!response.IsSuccessStatusCode)
                return ToolExecutionResult.Error($"HTTP {(int)response.StatusCode} {response.ReasonPhrase} for {uri}");
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? "";
            var text = mediaType.Contains("html", StringComparison.OrdinalIgnoreCase) ? HtmlToText(body) : body;
            if (text.Length > MaxChars) text = text[..MaxChars] + "\n(truncated)";
            return ToolExecutionResult.Ok(text);
        }
        catch (HttpRequestException ex)
        {
            return ToolExecutionResult.Error("Fetch failed: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return ToolExecutionResult.Error("Fetch timed out: " + uri);
        }
    }

    internal static string HtmlToText(string html)
    {
        var s = ScriptOrStyle.Replace(html, " ");
        s = BlockTag.Replace(s, "\n");
        s = AnyTag.Replace(s, " ");
        s = WebUtility.HtmlDecode(s);
        var sb = new StringBuilder();
        foreach (var line in s.Split('\n'))
            sb.AppendLine(Regex.Replace(line, @"[ \t\r]+", " ").Trim());
        return BlankLines.Replace(sb.ToString(), "\n\n").Trim();
    }
}
