/*
 * Turns an abstract tool name and named arguments into an executable file name and argument list.
 * Resolve loads a command template from a per-user JSON file named by a hash of the project root,
 * falling back to the repository's .quaralia/tools.json. It then fills each placeholder with a
 * value checked by ArgSanitizer (and PathTypeValidator for paths), quotes it, and splits the
 * result into tokens. Parsed mapping files are cached per path for 60 seconds in a concurrent
 * dictionary shared by all calls on the instance. Templates from the repository file must start
 * with an executable on a fixed allow-list.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaraLia.Services.Executor;

public partial class AbstractToolResolver
{
    /// <summary>
    /// Matches {name} or {name:type}, where type is string, path or package; "{pkg:package}" gives
    /// key pkg and type package, while "{pkg}" defaults to string. Braces around non-word names
    /// such as {a-b} do not match and stay in the command as literal text.
    /// </summary>
    [GeneratedRegex(@"\{(\w+)(?::(string|path|package))?\}")]
    private static partial Regex PlaceholderRegex();

    private static readonly TimeSpan CacheTtl = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Key is the mapping file path; value is that file's string-valued entries and the time they
    /// were loaded. Only files that exist and parse are stored here.
    /// </summary>
    private readonly ConcurrentDictionary<string, (Dictionary<string, string> Mappings, DateTime CachedAt)> _fileCache = new();

    /// <summary>
    /// Case-insensitive, and compared with the executable stem by IsAllowedExecutable; it applies
    /// only to templates taken from the repository file.
    /// </summary>
    private static readonly HashSet<string> AllowedProjectLocalExecutables = new(StringComparer.OrdinalIgnoreCase)
    {
        "dotnet", "npm", "npx", "yarn", "pnpm", "cargo", "make", "cmake", "go", "pip", "pip3", "poetry",
        "gradle", "mvn", "maven", "rustup", "composer", "bundle", "gem", "mix", "flutter", "dart"
    };

    /// <summary>
    /// Found is true once a template exists, even when validation later fails. IsSecurityEvent is
    /// set for sanitizer, path and executable rejections, but not for a missing argument or a
    /// mapping that could not be loaded.
    /// </summary>
    public AbstractToolResolution Resolve(string toolName, Dictionary<string, string>? args, Models.ExecutorToolScope scope)
    {
        (string? Template, bool IsProjectLocal) templateResult;
        try
        {
            templateResult = LoadTemplate(toolName, scope.ProjectRoot);
        }
        catch (Exception ex)
        {
            return new AbstractToolResolution(false, null, null, $"Failed to load tool mapping: {ex.Message}", false);
        }

        var template = templateResult.Template;
        if (template == null)
        {
            return new AbstractToolResolution(false, null, null, $"No mapping for '{toolName}'.", false);
        }

        var allPlaceholders = PlaceholderRegex().Matches(template);
        var resolved = template;

        // Arguments that no placeholder names are ignored.
        foreach (Match match in allPlaceholders)
        {
            var key = match.Groups[1].Value;
            var typeStr = match.Groups[2].Success ? match.Groups[2].Value : "string";
            var type = typeStr switch { "path" => ArgType.Path, "package" => ArgType.Package, _ => ArgType.String };

            if (args == null || !args.TryGetValue(key, out var rawValue))
                return new AbstractToolResolution(true, null, null, $"Arg validation failed: missing argument '{key}'.", false);

            var (valid, reason) = ArgSanitizer.Validate(rawValue, type);
            if (!valid)
                return new AbstractToolResolution(true, null, null, $"Arg validation failed: {key}: {reason}", true);

            if (type == ArgType.Path)
            {
                try
                {
                    var (pathValid, canonicalPath, pathReason) = PathTypeValidator.Validate(rawValue, scope.ProjectRoot);
                    if (!pathValid)
                        return new AbstractToolResolution(true, null, null, $"Arg validation failed: {key}: {pathReason}", true);
                    // The quotes keep a path containing spaces as one token in Tokenize, which
                    // strips them again.
                    rawValue = $"\"{canonicalPath}\"";
                }
                catch (Exception ex)
                {
                    return new AbstractToolResolution(true, null, null, $"Arg validation failed: {key}: path validation error: {ex.Message}", true);
                }
            }
            else
            {
                // ArgSanitizer has already rejected '"' in the raw value, so the value cannot end
                // this quoting early.
                rawValue = $"\"{rawValue}\"";
            }

            // Replace substitutes every occurrence of this placeholder text, so a repeated
            // placeholder is filled at its first match and later matches change nothing.
            resolved = resolved.Replace(match.Value, rawValue);
        }

        var tokens = Tokenize(resolved);
        if (tokens.Count == 0)
            return new AbstractToolResolution(true, null, null, "Arg validation failed: template resolved to empty command.", true);

        var fileName = tokens[0];
        // Example: the template npm install {package:package} with package=left-pad resolves to
        // npm install "left-pad", giving fileName npm and args ["install", "left-pad"].
        var argList = tokens.Count > 1 ? tokens.GetRange(1, tokens.Count - 1) : new List<string>();

        if (templateResult.IsProjectLocal && !IsAllowedExecutable(fileName))
        {
            return new AbstractToolResolution(true, null, null, $"Arg validation failed: project-local config maps to disallowed executable '{fileName}'.", true);
        }

        return new AbstractToolResolution(true, fileName, argList, null, false, templateResult.IsProjectLocal);
    }

    private (string? Template, bool IsProjectLocal) LoadTemplate(string toolName, string projectRoot)
    {
        // Because the per-user file name comes from ComputeProjectId, it is tied to the project
        // root path and not to the repository contents.
        var projectId = ComputeProjectId(projectRoot);
        // The per-user file takes precedence over the repository's .quaralia/tools.json.
        var localAppPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaraLia", "project-tools", $"{projectId}.json");

        var localAppTemplate = TryLoadFromFile(localAppPath, toolName);
        // A per-user file that exists but lacks this tool falls through to the repository file.
        if (localAppTemplate != null)
            return (localAppTemplate, false);

        var repoPath = Path.Combine(projectRoot, ".quaralia", "tools.json");
        var repoTemplate = TryLoadFromFile(repoPath, toolName);
        // IsProjectLocal is true only when the template came from the repository file.
        return (repoTemplate, repoTemplate != null);
    }

    private string? TryLoadFromFile(string filePath, string toolName)
    {
        // A cache entry younger than 60 seconds answers from memory without touching the disk; an
        // older entry falls through and the file is read again.
        if (_fileCache.TryGetValue(filePath, out var cached) && DateTime.UtcNow - cached.CachedAt < CacheTtl)
        {
            return cached.Mappings.TryGetValue(toolName, out var t) ? t : null;
        }

        if (!File.Exists(filePath))
        {
            // A missing file is not cached: its entry is dropped and every later call checks the
            // disk again.
            _fileCache.TryRemove(filePath, out _);
            return null;
        }

        try
        {
            var json = File.ReadAllText(filePath);
            using var doc = JsonDocument.Parse(json);
            var mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Values that are not strings are skipped, and if a name repeats, the last string
                // value wins; lookups ignore case.
                if (prop.Value.ValueKind == JsonValueKind.String)
                {
                    mappings[prop.Name] = prop.Value.GetString()!;
                }
            }

            _fileCache[filePath] = (mappings, DateTime.UtcNow);
            return mappings.TryGetValue(toolName, out var t) ? t : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A malformed or unreadable file counts as having no mappings and does not update the
            // cache, so it is read again on the next call.
            return null;
        }
    }

    private static string ComputeProjectId(string projectRoot)
    {
        // For example, "C:\Repo\" and "c:/repo" both canonicalize to "c:/repo" and so share one
        // id.
        var canonical = projectRoot.ToLowerInvariant().Replace('\\', '/').TrimEnd('/').Trim();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // Keeps the first 16 hex characters, which is 8 bytes of the digest, in lower case.
        return Convert.ToHexString(hash)[..16].ToLowerInvariant();
    }

    private static bool IsAllowedExecutable(string fileName)
    {
        // Comparing the stem means "npm.cmd" and "dotnet.exe" match the list; a name with any
        // directory part is refused.
        if (fileName.IndexOfAny(new[] { '/', '\\' }) >= 0 || Path.IsPathRooted(fileName))
            return false;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        return AllowedProjectLocalExecutables.Contains(stem);
    }

    /// <summary>
    /// Splits on whitespace outside double quotes; each quote mark toggles quoting and is dropped,
    /// so a "b c" gives ["a", "b c"]. Runs of whitespace produce no empty tokens, and an empty pair
    /// of quotes adds nothing.
    /// </summary>
    private static List<string> Tokenize(string command)
    {
        var tokens = new List<string>();
        var current = new StringBuilder();
        var inQuotes = false;

        for (var i = 0; i < command.Length; i++)
        {
            var c = command[i];
            if (c == '"')
            {
                inQuotes = !inQuotes;
                continue;
            }

            if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
                continue;
            }

            current.Append(c);
        }

        if (current.Length > 0)
            tokens.Add(current.ToString());

        return tokens;
    }
}
