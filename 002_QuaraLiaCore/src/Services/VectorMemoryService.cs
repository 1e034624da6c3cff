using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services.Experience;

namespace QuaraLia.Core.Services;

/// <summary>
/// The embedding-free experience memory <see cref="IVectorMemory"/> describes: each project's
/// experience cases (the <c>*.md</c> files under <see cref="ExperienceBriefs.CasesDir"/>) are held
/// as term-frequency vectors, and a search ranks them by cosine similarity to the query's terms.
/// </summary>
public sealed class VectorMemoryService : IVectorMemory
{
    private const string ExperienceSourceType = "experience";

    private readonly Lock _lock = new();
    private readonly Dictionary<string, List<(string Id, string Text, Dictionary<string, int> Terms)>> _indexes =
        new(StringComparer.OrdinalIgnoreCase);
    private volatile bool _available;

    public bool IsAvailable => _available;

    /// <summary>Brings the memory up; there is no engine or model to load.</summary>
    public Task InitializeAsync()
    {
        _available = true;
        return Task.CompletedTask;
    }

    public void IndexExperienceCases(string workingDirectory)
    {
        var entries = new List<(string, string, Dictionary<string, int>)>();
        try
        {
            var casesDir = ExperienceBriefs.CasesDir(workingDirectory);
            if (Directory.Exists(casesDir))
            {
                foreach (var file in Directory.EnumerateFiles(casesDir, "*.md"))
                {
                    var text = File.ReadAllText(file);
                    // A case file is named "<case id>-<slug>.md"; a hit carries the index's case id.
                    var name = Path.GetFileNameWithoutExtension(file);
                    var caseId = System.Text.RegularExpressions.Regex.Match(name, @"^case-\d+");
                    entries.Add((caseId.Success ? caseId.Value : name, text, Terms(text)));
                }
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("VECTOR_MEMORY", $"Indexing {workingDirectory} failed: {ex.Message}");
            return;
        }
        lock (_lock) _indexes[workingDirectory] = entries;
    }

    public List<VectorSearchResult> Search(string projectPath, string query, int topK = 10,
        string? sourceTypeFilter = null)
    {
        if (sourceTypeFilter != null && sourceTypeFilter != ExperienceSourceType) return [];
        List<(string Id, string Text, Dictionary<string, int> Terms)>? entries;
        lock (_lock) _indexes.TryGetValue(projectPath, out entries);
        if (entries == null)
        {
            IndexExperienceCases(projectPath);
            lock (_lock) _indexes.TryGetValue(projectPath, out entries);
        }
        var queryTerms = Terms(query);
        if (entries == null || queryTerms.Count == 0) return [];
        return entries
            .Select(e => new VectorSearchResult
            {
                SourceType = ExperienceSourceType,
                SourceId = e.Id,
                Text = e.Text,
                Similarity = Cosine(queryTerms, e.Terms),
            })
            .Where(r => r.Similarity > 0)
            .OrderByDescending(r => r.Similarity)
            .Take(topK)
            .ToList();
    }

    private static Dictionary<string, int> Terms(string text)
    {
        var terms = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var word in System.Text.RegularExpressions.Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+"))
        {
            if (word.Length < 2) continue;
            terms[word] = terms.GetValueOrDefault(word) + 1;
        }
        return terms;
    }

    private static double Cosine(Dictionary<string, int> a, Dictionary<string, int> b)
    {
        double dot = 0;
        foreach (var (term, count) in a)
            if (b.TryGetValue(term, out var other)) dot += count * other;
        if (dot == 0) return 0;
        double normA = Math.Sqrt(a.Values.Sum(v => (double)v * v));
        double normB = Math.Sqrt(b.Values.Sum(v => (double)v * v));
        return dot / (normA * normB);
    }
}
