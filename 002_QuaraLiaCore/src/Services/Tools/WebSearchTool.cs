using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services.Tools;

/// <summary>
/// WebSearch: queries DuckDuckGo's HTML endpoint and returns the top results as
/// "title — url" lines with their snippets.
/// </summary>
public sealed class WebSearchTool : ITool
{
    private const int MaxResults = 10;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly Regex ResultLink = new(
        "<a[^>]*class=\"result__a\"[^>]*href=\"(?<url>[^\"]+)\"[^>]*>(?<title>.*?)</a>", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex Snippet = new(
        "class=\"result__snippet\"[^>]*>(?<text>.*?)</a>", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex AnyTag = new(@"<[^>]+>", RegexOptions.Compiled);

    /// <summary>The search endpoint; the query goes in its <c>q</c> parameter.</summary>
    internal static string Endpoint { get; set; } = "https://html.duckduckgo.com/html/";

    public string Name => "WebSearch";
    public string Description =>
        "Searches the web and returns the top results (title, URL and snippet). Use WebFetch to read a result.";
    public string ParametersSchemaJson => """
    {
      "type": "object",
      "properties": {
        "query": { "type": "string", "description": "The search query." }
      },
      "required": ["query"]
    }
    """;

    public async Task<ToolExecutionResult> ExecuteAsync(JsonElement args, ToolExecutionContext ctx, CancellationToken ct)
    {
        if (!ToolPaths.TryGetString(args, "query", out var query) || string.IsNullOrWhiteSpace(query))
            return ToolExecutionResult.Error("Missing required parameter 'query'.");
        try
        {
            var html = await Http.GetStringAsync(Endpoint + "?q=" + Uri.EscapeDataString(query), ct);
            return ToolExecutionResult.Ok(FormatResults(html));
        }
        catch (HttpRequestException ex)
        {
            return ToolExecutionResult.Error("Search failed: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return ToolExecutionResult.Error("Search timed out.");
        }
    }

    internal static string FormatResults(string html)
    {
        var links = ResultLink.Matches(html);
        var snippets = Snippet.Matches(html);
        var sb = new StringBuilder();
        for (int i = 0; i < links.Count && i < MaxResults; i++)
        {
            var url = WebUtility.HtmlDecode(links[i].Groups["url"].Value);
            // DuckDuckGo wraps targets as /l/?uddg=<encoded url>.
            var uddg = Regex.Match(url, "[?&]uddg=([^&]+)");
            if (uddg.Success) url = Uri.UnescapeDataString(uddg.Groups[1].Value);
            var title = WebUtility.HtmlDecode(AnyTag.Replace(links[i].Groups["title"].Value, "")).Trim();
            sb.Append(i + 1).Append(". ").Append(title).Append(" — ").AppendLine(url);
            if (i < snippets.Count)
                sb.Append("   ").AppendLine(WebUtility.HtmlDecode(AnyTag.Replace(snippets[i].Groups["text"].Value, "")).Trim());
        }
        return sb.Length == 0 ? "<no results>" : sb.ToString();
    }
}
