/*
 * Lists one directory inside the project root as JSON, giving each entry's name, its type, and a
 * file's size in bytes. The path argument is optional: a missing, non-string or empty value, or
 * ".", lists the root without going through SandboxPathValidator. Any other value must pass that
 * validator, or the call is denied as a security event. Entries named .git are skipped, at most
 * MaxEntries items are returned, and the output reports a total and whether the list was cut
 * short.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor
{
    /// <summary>
    /// Tool that lists files and directories within the sandbox.
    /// </summary>
    public sealed class FileListTool : IExecutorTool
    {
        /// <summary>
        /// Cap on listed items; once it is reached the loop stops early.
        /// </summary>
        private const int MaxEntries = 500;

        public string Name => "file.list";

        public string Description => "List files and directories within the project sandbox.";

        public string ParametersSchemaJson =>
            """
            {"type":"object","properties":{"path":{"type":"string","description":"Relative path to list (defaults to project root)"}}}
            """;

        public Task<ExecutorToolResult> ExecuteAsync(
            System.Text.Json.JsonElement args, ExecutorToolScope scope, CancellationToken ct)
        {
            var target = ".";
            // A non-string path is ignored rather than rejected, so {"path": 5} lists the root.
            if (args.TryGetProperty("path", out var pathEl) && pathEl.ValueKind == JsonValueKind.String)
            {
                var raw = pathEl.GetString();
                if (!string.IsNullOrEmpty(raw))
                    target = raw;
            }

            string absolute;
            if (target == ".")
            {
                absolute = scope.ProjectRoot;
            }
            else
            {
                var (isValid, validatedPath, rejection) =
                    SandboxPathValidator.Validate(target, scope.ProjectRoot);
                if (!isValid)
                {
                    return Task.FromResult(ExecutorToolResult.Denied($"path rejected: {rejection}", isSecurityEvent: true));
                }
                absolute = validatedPath!;
            }

            if (!Directory.Exists(absolute))
            {
                return Task.FromResult(ExecutorToolResult.Error($"directory not found: {target}"));
            }

            // This single snapshot is what total is computed from, so entries created during the
            // loop are not seen.
            var entries = Directory.GetFileSystemEntries(absolute);
            var listed = new List<object>();
            int excluded = 0;
            int vanished = 0;
            foreach (var entry in entries)
            {
                var name = Path.GetFileName(entry);
                if (name.Equals(".git", StringComparison.OrdinalIgnoreCase))
                {
                    excluded++;
                    continue;
                }
                // Checked after the .git skip, so .git never uses up a slot.
                if (listed.Count >= MaxEntries) break;
                if (Directory.Exists(entry))
                {
                    listed.Add(new { name, type = "dir" });
                }
                else
                {
                    var fi = new FileInfo(entry);
                    long? size = null;
                    try
                    {
                        size = fi.Length;
                    }
                    catch (FileNotFoundException)
                    {
                        // A file deleted between the snapshot and this read is dropped and
                        // subtracted from total. This catch must come before IOException because
                        // FileNotFoundException derives from it.
                        vanished++;
                        continue;
                    }
                    catch (IOException)
                    {
                        // size stays null, fine
                    }
                    listed.Add(new { name, type = "file", size });
                }
            }

            // For example, 600 entries with .git first gives 500 listed, excluded 1, total 599,
            // and truncated true.
            var omitted = entries.Length - excluded - vanished;
            var truncated = omitted > listed.Count;
            return Task.FromResult(ExecutorToolResult.Ok(JsonSerializer.Serialize(new
            {
                entries = listed,
                truncated,
                total = omitted
            })));
        }
    }
}
