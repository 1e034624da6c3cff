/*
 * Turns relay requests into actions on local services and answers each one through SendResponse
 * with the request id: team task control (retry, delete, promote a backlog feature), a project
 * file browser (read, list, overwrite, git diff), notes, a sub-chat list, knowledge base articles
 * and deploy scripts. Service fields are copied into locals before use, and a null service
 * produces an error reply or an empty list. File handlers share one order of checks:
 * ValidateRelativePath screens the requested path string against the working directory,
 * CheckSymlinks rejects links and junctions on the target and its parents, and the opened stream's
 * name is compared with the root once more before any bytes are read or written.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

public sealed partial class RelayClientService : IDisposable
{
    // --- Team Task Control handlers ---

    private void HandleTeamRetryTask(string id, JsonElement? payload)
    {
        // Copying the fields into locals means the null check and the later calls use the same
        // instances even if the fields are reassigned meanwhile.
        var backlog = _backlog;
        var planner = _planner;
        if (backlog == null || planner == null) { SendResponse(id, false, error: "Team services not available"); return; }

        string? featureId = payload?.TryGetProperty("featureId", out var fIdProp) == true
            ? fIdProp.GetString() : null;
        if (string.IsNullOrEmpty(featureId)) { SendResponse(id, false, error: "featureId required"); return; }

        var feature = backlog.GetFeatureById(featureId);
        if (feature == null) { SendResponse(id, false, error: "Feature not found"); return; }
        // Only a feature whose planning failed may be retried; for any other status the reply
        // names the current status.
        if (feature.Status != FeatureStatus.PlanningFailed)
        { SendResponse(id, false, error: $"Cannot retry: feature is in {feature.Status} status (only PlanningFailed allowed)"); return; }

        // Clears every trace of the failed run (errors, planner session, empty-attempt counter,
        // rejection reason) and sets Planning, so the new run starts from a clean record.
        backlog.ModifyFeature(featureId, f =>
        {
            f.Status = FeatureStatus.Planning;
            f.ErrorSummary = null;
            f.ErrorDetails = null;
            f.PlannerSessionId = null;
            f.PlanningEmptyAttempts = 0;
            f.RejectionReason = null;
        });

        // The feature is read again after the change and that copy goes to StartPlanning; if it
        // has vanished in between, planning is not started but the reply still reports success.
        var updated = backlog.GetFeatureById(featureId);
        if (updated != null)
            planner.StartPlanning(updated);

        SendResponse(id, true);
    }

    private void HandleTeamDeleteTask(string id, JsonElement? payload)
    {
        var backlog = _backlog;
        if (backlog == null) { SendResponse(id, false, error: "Backlog not available"); return; }

        string? featureId = payload?.TryGetProperty("featureId", out var fIdProp) == true
            ? fIdProp.GetString() : null;
        if (string.IsNullOrEmpty(featureId)) { SendResponse(id, false, error: "featureId required"); return; }

        try
        {
            // CanDeleteFeature is handed to DeleteFeature as the deciding predicate; a false
            // return is reported as not found, and an InvalidOperationException from the call is
            // caught below and its message sent to the client.
            if (!backlog.DeleteFeature(featureId, CanDeleteFeature))
            { SendResponse(id, false, error: "Feature not found"); return; }

            // Planning and discussion for the feature are stopped only after the delete succeeded;
            // with no planner both calls are skipped.
            _planner?.StopPlanning(featureId);
            _planner?.StopDiscussion(featureId);

            SendResponse(id, true);
        }
        catch (InvalidOperationException ex)
        {
            SendResponse(id, false, error: ex.Message);
        }
    }

    private void HandleTeamPromoteProposal(string id, JsonElement? payload)
    {
        var backlog = _backlog;
        if (backlog == null) { SendResponse(id, false, error: "Backlog not available"); return; }

        // Accept either { featureId } or { id }
        string? featureId = payload?.TryGetProperty("featureId", out var fIdProp) == true
            ? fIdProp.GetString() : null;
        // The "id" property is consulted only when "featureId" is absent or empty.
        if (string.IsNullOrEmpty(featureId))
            featureId = payload?.TryGetProperty("id", out var idProp) == true
                ? idProp.GetString() : null;
        if (string.IsNullOrEmpty(featureId)) { SendResponse(id, false, error: "featureId required"); return; }

        // The returned flag is echoed as data.ok, so the reply is a success overall while ok tells
        // whether this call did the promotion.
        bool ok = backlog.PromoteProposal(featureId);
        if (!ok)
        {
            // PromoteProposal returns false if feature not found OR not a proposal.
            // Distinguish for better error messages:
            if (backlog.GetFeatureById(featureId) == null)
            { SendResponse(id, false, error: "Feature not found"); return; }
            // Feature exists but is not a proposal — client's index may have been stale
        }

        // Always send fresh {id, ok:true} so the client updates its index
        // (either newly promoted, or already promoted by auto-promote timer — both are success)
        SendResponse(id, true, data: new { id = featureId, ok = ok });
    }

    // --- File browser handlers ---

    private async Task HandleReadFile(string id, JsonElement? payload)
    {
        // A null result means ValidateRelativePath has already sent the error reply, so the
        // handler only returns.
        var resolved = ValidateRelativePath(id, payload);
        if (resolved == null) return;
        var (fullPath, path, normalizedRoot) = resolved.Value;

        // Links are checked before existence, so a link to a missing file is still refused as a
        // link.
        if (!CheckSymlinks(id, fullPath, normalizedRoot)) return;

        if (!File.Exists(fullPath)) { SendResponse(id, false, error: "File not found"); return; }

        byte[] bytes;
        try
        {
            // FileShare.Read lets other readers in but keeps writers out during the read; the
            // stream's own name is compared with the root again after the string checks in
            // ValidateRelativePath.
            using var fs = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!fs.Name.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                { SendResponse(id, false, error: "File path escaped project root"); return; }
            long fileLen = fs.Length;
            // The limit is 10 * 1024 * 1024 = 10,485,760 bytes and is checked before the buffer is
            // allocated.
            if (fileLen > 10 * 1024 * 1024) { SendResponse(id, false, error: "File too large (>10 MB)"); return; }
            bytes = new byte[fileLen];
            int totalRead = 0;
            // ReadAsync may return fewer bytes than asked, so reading loops; a 0 return means end
            // of file and leaves totalRead short of the buffer.
            while (totalRead < bytes.Length)
            {
                int bytesRead = await fs.ReadAsync(bytes.AsMemory(totalRead));
                if (bytesRead == 0) break;
                totalRead += bytesRead;
            }
            // Trim if file shrank between stat and read
            if (totalRead < bytes.Length)
                Array.Resize(ref bytes, totalRead);
        }
        catch (FileNotFoundException) { SendResponse(id, false, error: "File not found"); return; }
        catch (Exception ex) { OnError?.Invoke("File read error: " + ex.Message); SendResponse(id, false, error: "Cannot read file"); return; }

        // A zero byte within the first 8192 bytes marks the file as binary; a 100-byte file is
        // scanned whole, a 1 MB file only at its start.
        int checkLength = Math.Min(8192, bytes.Length);
        if (Array.IndexOf(bytes, (byte)0, 0, checkLength) >= 0)
        {
            SendResponse(id, false, error: "Binary file — cannot read as text"); return;
        }
        // Encoding.UTF8 replaces invalid byte sequences with U+FFFD rather than throwing.
        var content = Encoding.UTF8.GetString(bytes);

        SendResponse(id, true, data: new { path, content });
    }

    /// <summary>
    /// Validates a relative path from a JSON payload against the current project root.
    /// Returns null and sends an error response if validation fails.
    /// When allowEmpty: null/empty path is accepted → returns project root as fullPath.
    /// </summary>
    private (string fullPath, string? relativePath, string normalizedRoot)? ValidateRelativePath(string id, JsonElement? payload, string propertyName = "path", bool allowEmpty = false)
    {
        // The CLI reference is read once so both uses of WorkingDirectory come from the same
        // object.
        var cli = _cli;
        string? path = payload?.TryGetProperty(propertyName, out var pProp) == true
            ? pProp.GetString()
            : null;
        if (string.IsNullOrEmpty(path))
        {
            if (allowEmpty)
            {
                var dir = cli?.WorkingDirectory;
                if (string.IsNullOrEmpty(dir))
                    { SendResponse(id, false, error: "No project directory set"); return null; }
                // Example: WorkingDirectory "C:\proj\" gives root "C:\proj\" and a returned
                // fullPath "C:\proj", with "" as the relative path.
                var root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return (root.TrimEnd(Path.DirectorySeparatorChar), "", root);
            }
            SendResponse(id, false, error: "Missing required parameter: " + propertyName);
            return null;
        }

        // Security validation
        if (Path.IsPathRooted(path))
            { SendResponse(id, false, error: "Access denied: absolute paths not allowed"); return null; }
        // Refuses paths beginning with two slashes of either kind, anything containing "::", and
        // the \\?\ prefix.
        if (path.StartsWith(@"\\") || path.StartsWith("//") || path.Contains("::") || path.Contains(@"\\?\"))
            { SendResponse(id, false, error: "Access denied: UNC paths and alternate data streams not allowed"); return null; }

        var projectRoot = cli?.WorkingDirectory;
        if (string.IsNullOrEmpty(projectRoot))
            { SendResponse(id, false, error: "No project directory set"); return null; }

        // Both separator kinds split the path and empty pieces are dropped, so "a//b\c" has three
        // segments against the limit of 20.
        var segments = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length > 20)
            { SendResponse(id, false, error: "Access denied: path too deeply nested (max 20 segments)"); return null; }
        // "." and ".." are refused outright instead of being left to normalization, as are
        // segments starting with "-".
        if (segments.Any(seg => seg == "." || seg == ".." || seg.StartsWith("-")))
            { SendResponse(id, false, error: "Access denied: path traversal not allowed"); return null; }
        // Each segment is tested without its extension, so "nul.txt" is tested as "nul".
        if (segments.Any(seg => WindowsReservedNames.Contains(Path.GetFileNameWithoutExtension(seg))))
            { SendResponse(id, false, error: "Access denied: reserved device name"); return null; }

        // Control characters below 32, DEL (127) and the listed punctuation, including ':', are
        // all refused.
        if (path.Any(c => c < 32 || c == 127) || path.IndexOfAny(['"','<','>','|','&','`','$',';','%','!','?' ,'#',':']) >= 0)
            { SendResponse(id, false, error: "Access denied: path contains illegal characters"); return null; }

        // The root is given exactly one trailing separator so the prefix test cannot match a
        // sibling: root "C:\proj\" does not prefix "C:\proj2\x".
        var normalizedRoot = Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath resolves what remains of the relative form; the prefix comparison ignores
        // case.
        var full = Path.GetFullPath(Path.Combine(normalizedRoot, path));
        if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            { SendResponse(id, false, error: "Access denied: path outside project"); return null; }

        // The relative path is returned as the client sent it, with its original separators.
        return (full, path, normalizedRoot);
    }

    /// <summary>Reject paths that point to symbolic links or NTFS junctions</summary>
    private bool CheckSymlinks(string id, string fullPath, string normalizedRoot)
    {
        // Returns false only after sending a reply; true tells the caller to carry on.
        try
        {
            var fileInfo = new FileInfo(fullPath);
            // A non-null LinkTarget means fullPath itself is a symbolic link.
            if (fileInfo.LinkTarget != null)
                { SendResponse(id, false, error: "Access denied: symbolic links not allowed"); return false; }

            // Only check actual directories — for new files Directory.Exists() is false,
            // which would bypass the check. parentDir walk below covers traversal of
            // existing parent dirs. Accept small TOCTOU risk on brand-new directories.
            if (Directory.Exists(fullPath) &&
                new DirectoryInfo(fullPath).Attributes.HasFlag(FileAttributes.ReparsePoint))
                { SendResponse(id, false, error: "Access denied: path contains junction or symlink"); return false; }

            // Walks upward from the containing directory while still under the root, refusing any
            // reparse-point ancestor; for root\a\b\f.txt it checks root\a\b and root\a, then stops
            // because the root's own name lacks the trailing separator.
            var parentDir = fileInfo.Directory;
            while (parentDir != null && parentDir.FullName.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            { if (parentDir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                { SendResponse(id, false, error: "Access denied: path contains junction or symlink"); return false; }
              parentDir = parentDir.Parent; }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        { }
        // If reading attributes throws one of the listed exceptions, the remaining checks are
        // skipped and the caller proceeds.
        return true;
    }

    private void HandleGetTree(string id, JsonElement? payload)
    {
        // allowEmpty lets a missing path list the project root.
        var resolved = ValidateRelativePath(id, payload, "path", allowEmpty: true);
        if (resolved == null) return;
        var (fullPath, path, normalizedRoot) = resolved.Value;

        var rootToList = string.IsNullOrEmpty(path)
            ? normalizedRoot.TrimEnd(Path.DirectorySeparatorChar)
            : fullPath;
        if (!Directory.Exists(rootToList))
            { SendResponse(id, false, error: "Directory not found"); return; }
        // The directory must exist before its link checks run, so a missing directory gets
        // "Directory not found".
        if (!CheckSymlinks(id, rootToList, normalizedRoot)) return;

        try
        {
            var rootDir = new DirectoryInfo(rootToList);
            var entries = new List<object>();

            // Directories come first, then files, each sorted by name ignoring case; hidden
            // entries, HiddenNames and reparse-point directories are left out.
            foreach (var dir in rootDir.GetDirectories()
                .Where(d => !d.Attributes.HasFlag(FileAttributes.Hidden) &&
                            !d.Attributes.HasFlag(FileAttributes.ReparsePoint) &&
                            !HiddenNames.Contains(d.Name))
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
            {
                // Only immediate children are listed, each with a path relative to the project
                // root in forward slashes: C:\proj\src\lib becomes "src/lib".
                var relative = Path.GetRelativePath(normalizedRoot.TrimEnd(Path.DirectorySeparatorChar), dir.FullName).Replace('\\', '/');
                entries.Add(new { name = dir.Name, path = relative, isDir = true, extension = (string?)null });
            }

            // Files are filtered on hidden attribute, HiddenNames and HiddenExtensions; the
            // reparse-point test applies only to directories.
            foreach (var file in rootDir.GetFiles()
                .Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden) &&
                            !HiddenNames.Contains(f.Name) &&
                            !HiddenExtensions.Contains(Path.GetExtension(f.Name)))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                var relative = Path.GetRelativePath(normalizedRoot.TrimEnd(Path.DirectorySeparatorChar), file.FullName).Replace('\\', '/');
                entries.Add(new { name = file.Name, path = relative, isDir = false, extension = Path.GetExtension(file.Name) });
            }

            // A null path is sent back as "".
            SendResponse(id, true, data: new { path = path ?? "", entries });
        }
        catch (Exception ex)
        {
            OnError?.Invoke("Directory list error: " + ex.Message);
            SendResponse(id, false, error: "Cannot list directory");
        }
    }

    private async Task HandleWriteFile(string id, JsonElement? payload)
    {
        var resolved = ValidateRelativePath(id, payload);
        if (resolved == null) return;
        var (fullPath, relativePath, normalizedRoot) = resolved.Value;

        // Content must be present, but an empty string is accepted and leaves the file empty.
        string? content = payload?.TryGetProperty("content", out var cProp) == true ? cProp.GetString() : null;
        if (content == null) { SendResponse(id, false, error: "Missing required parameter: content"); return; }

        // The 10 MB limit counts UTF-8 bytes, not characters.
        var contentBytes = Encoding.UTF8.GetBytes(content);
        if (contentBytes.Length > 10 * 1024 * 1024)
        { SendResponse(id, false, error: "Content too large (>10 MB)"); return; }

        // Only existing files may be overwritten; no file is created.
        if (!File.Exists(fullPath))
        { SendResponse(id, false, error: "File does not exist — creating new files is not allowed"); return; }

        if (!CheckSymlinks(id, fullPath, normalizedRoot)) return;

        try
        {
            // This File.Open overload opens without sharing, so no other handle can touch the file
            // while it is checked, backed up and rewritten.
            using var fs = File.Open(fullPath, FileMode.Open, FileAccess.ReadWrite);
            if (!fs.Name.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
                { SendResponse(id, false, error: "File path escaped project root"); return; }
            // The whole existing file is held in memory as a backup, hence the size limit.
            if (fs.Length > 10 * 1024 * 1024)
            { SendResponse(id, false, error: "Existing file too large to verify (>10 MB)"); return; }

            // Same binary test as reading, on at most the bytes one ReadAsync returned from the
            // first 8192.
            byte[] existingBytes = new byte[8192];
            int readCount = await fs.ReadAsync(existingBytes.AsMemory(0, 8192));
            if (Array.IndexOf(existingBytes, (byte)0, 0, readCount) >= 0)
            { SendResponse(id, false, error: "Binary file — cannot write as text"); return; }

            byte[] originalBytes;
            try
            {
                // A full copy of the original is taken before truncation so a failed write can
                // restore it.
                fs.Seek(0, SeekOrigin.Begin);
                originalBytes = new byte[fs.Length];
                await fs.ReadExactlyAsync(originalBytes);
            }
            catch (Exception readBackEx)
            {
                OnError?.Invoke($"File backup read error ({relativePath}): {readBackEx.Message}");
                SendResponse(id, false, error: "Cannot read file for backup"); return;
            }

            try
            {
                // Truncates and writes through the same handle; success is reported only after the
                // flush.
                fs.Seek(0, SeekOrigin.Begin);
                fs.SetLength(0);
                await fs.WriteAsync(contentBytes);
                await fs.FlushAsync();
                SendResponse(id, true, data: new { path = relativePath, saved = true });
            }
            catch (Exception writeEx)
            {
                // On failure the backup is written back the same way; the outcome goes to OnError
                // and the client gets a failure either way.
                try
                {
                    fs.Seek(0, SeekOrigin.Begin); fs.SetLength(0); await fs.WriteAsync(originalBytes);
                    await fs.FlushAsync();
                    OnError?.Invoke($"File write error ({relativePath}): {writeEx.Message} — original content restored");
                }
                catch (Exception restoreEx)
                {
                    OnError?.Invoke($"File write error ({relativePath}): {writeEx.Message} — restore also failed: {restoreEx.Message}");
                }
                SendResponse(id, false, error: "Cannot write file");
            }
        }
        catch (Exception ex)
        {
            // Covers failures before the backup step, such as opening the file.
            OnError?.Invoke("File write error: " + ex.Message);
            SendResponse(id, false, error: "Cannot write file");
        }
    }

    private async Task HandleDiffGet(string id, JsonElement? payload)
    {
        var resolved = ValidateRelativePath(id, payload);
        if (resolved == null) return;
        var (fullPath, relativePath, normalizedRoot) = resolved.Value;

        if (relativePath.StartsWith("-"))
            { SendResponse(id, false, error: "Invalid path"); return; }

        // git runs in the root without its trailing separator.
        string projectRoot = normalizedRoot.TrimEnd(Path.DirectorySeparatorChar);

        // Use HEAD~1 fallback if HEAD is identical to working tree (frequent after auto-commit)
        try
        {
            // Use forward slashes — git expects POSIX-style paths even on Windows
            string gitSafePath = relativePath.Replace('\\', '/');
            // The path is quoted after "--" so git reads it as a path; when the diff against HEAD
            // is empty or whitespace, HEAD~1 is tried.
            var output = await RunGitDiffAsync(projectRoot, $"diff HEAD -- \"{gitSafePath}\"");
            if (string.IsNullOrWhiteSpace(output))
            {
                // HEAD may already contain the agent's changes (auto-commit) — try HEAD~1
                output = await RunGitDiffAsync(projectRoot, $"diff HEAD~1 -- \"{gitSafePath}\"");
            }

            // hasChanges describes whichever diff was returned last.
            bool hasChanges = !string.IsNullOrWhiteSpace(output);
            SendResponse(id, true, data: new { path = relativePath, diff = output ?? "", hasChanges });
        }
        catch
        {
            // Any failure, including git errors, is answered as success with no changes.
            SendResponse(id, true, data: new { path = relativePath, diff = "", hasChanges = false });
        }
    }

    private void HandleNotepadGet(string id, JsonElement? payload)
    {
        var notepad = _notepad;
        if (notepad == null) { SendResponse(id, false, error: "Notepad not available"); return; }

        // The name comes from noteName, else projectPath, else "default"; a property holding JSON
        // null falls through to the next choice.
        string noteName = (payload?.TryGetProperty("noteName", out var nProp) == true ? nProp.GetString() : null)
            ?? (payload?.TryGetProperty("projectPath", out var ppProp) == true ? ppProp.GetString() : null)
            ?? "default";

        // Path.GetFileName drops directory parts, so requiring it to equal the input refuses any
        // separator: "a/b" yields "b" and is rejected.
        var safeNoteName = Path.GetFileName(noteName);
        if (safeNoteName != noteName || string.IsNullOrEmpty(safeNoteName) ||
            WindowsReservedNames.Contains(Path.GetFileNameWithoutExtension(safeNoteName)))
            { SendResponse(id, false, error: "Invalid note name"); return; }

        var content = notepad.LoadNote(safeNoteName);
        SendResponse(id, true, data: new { noteName = safeNoteName, content });
    }

    private void HandleNotepadSave(string id, JsonElement? payload)
    {
        var notepad = _notepad;
        if (notepad == null) { SendResponse(id, false, error: "Notepad not available"); return; }

        string noteName = (payload?.TryGetProperty("noteName", out var nProp) == true ? nProp.GetString() : null)
            ?? (payload?.TryGetProperty("projectPath", out var ppProp) == true ? ppProp.GetString() : null)
            ?? "default";

        var safeNoteName = Path.GetFileName(noteName);
        if (safeNoteName != noteName || string.IsNullOrEmpty(safeNoteName) ||
            WindowsReservedNames.Contains(Path.GetFileNameWithoutExtension(safeNoteName)))
            { SendResponse(id, false, error: "Invalid note name"); return; }

        string content = payload?.TryGetProperty("content", out var cProp) == true
            ? cProp.GetString() ?? "" : "";

        // The limit is counted in characters against MaxMessageLength.
        if (content.Length > MaxMessageLength)
        { SendResponse(id, false, error: $"Content too large ({content.Length} chars, max {MaxMessageLength})"); return; }

        var existingNotes = notepad.GetNoteNames();
        var isNew = !existingNotes.Contains(safeNoteName, StringComparer.OrdinalIgnoreCase);

        notepad.SaveNote(safeNoteName, content);

        if (isNew)
        {
            notepad.MarkUnread(safeNoteName);
        }

        SendResponse(id, true);
    }

    private void HandleNotepadList(string id)
    {
        var notepad = _notepad;
        if (notepad == null) { SendResponse(id, false, error: "Notepad not available"); return; }

        try
        {
            // Listing is inside try so a storage error becomes a failure reply instead of an
            // exception.
            var names = notepad.GetNoteNames();
            SendResponse(id, true, data: new { names });
        }
        catch (Exception ex)
        {
            OnError?.Invoke("Notepad list error: " + ex.Message);
            SendResponse(id, false, error: "Notepad list failed");
        }
    }

    private async Task HandleSubChatListAsync(string id)
    {
        // A missing provider or an unavailable UI gives a successful empty list, not an error.
        var provider = _subChatItemsProvider;
        if (provider == null)
        {
            SendResponse(id, true, data: new { items = Array.Empty<object>() });
            return;
        }

        try
        {
            if (!_ui.IsAvailable)
            {
                SendResponse(id, true, data: new { items = Array.Empty<object>() });
                return;
            }
            // The provider runs on the UI thread and at most 50 items are taken; ids join type,
            // start time to the millisecond and position, so two items with equal type and time
            // still differ.
            var items = await _ui.InvokeAsync(() =>
                provider().Take(50).Select((i, idx) => new
                {
                    id = $"{i.Type}:{i.StartTime:yyyyMMddHHmmssfff}:{idx}",
                    title = i.Title,
                    type = i.Type.ToString(),
                    status = i.Status.ToString(),
                    statusIcon = i.StatusIcon,
                    elapsed = i.ElapsedText,
                    isRunning = i.IsRunning,
                    needsEscalation = i.NeedsEscalation,
                    escalationMessage = i.EscalationMessage,
                    description = i.Description,
                    outputPreview = i.OutputPreview?.Length > 500 ? i.OutputPreview[..500] + "..." : i.OutputPreview,
                    projectName = i.ProjectName,
                    reviewRoundText = i.ReviewRoundText
                }).ToArray()
            );
            SendResponse(id, true, data: new { items });
        }
        catch (Exception ex)
        {
            OnError?.Invoke("SubChatList error: " + ex.Message);
            SendResponse(id, false, error: "Sub-chat list failed");
        }
    }

    // --- Knowledge Base handlers ---

    private void HandleKbList(string id)
    {
        var kb = _kb;
        var cli = _cli;
        if (kb == null) { SendResponse(id, false, error: "KB not available"); return; }

        // The working directory only gates the call: without one the list is empty, while
        // HandleKbGet answers with an error.
        var workDir = cli?.WorkingDirectory;
        if (string.IsNullOrEmpty(workDir)) { SendResponse(id, true, data: new { entries = Array.Empty<object>() }); return; }

        try
        {
            var entries = kb.GetAllArticles();
            var result = entries.Select(e => new
            {
                id = e.Id,
                title = e.Title,
                tags = e.Tags,
                whenToRead = e.WhenToRead,
                required = e.IsRequired
            }).ToArray();

            SendResponse(id, true, data: new { entries = result });
        }
        catch (Exception ex)
        {
            OnError?.Invoke("KB list error: " + ex.Message);
            SendResponse(id, false, error: "Knowledge base list failed");
        }
    }

    private void HandleKbGet(string id, JsonElement? payload)
    {
        var kb = _kb;
        var cli = _cli;
        if (kb == null) { SendResponse(id, false, error: "KB not available"); return; }

        var workDir = cli?.WorkingDirectory;
        if (string.IsNullOrEmpty(workDir)) { SendResponse(id, false, error: "No project active"); return; }

        string? articleId = payload?.TryGetProperty("articleId", out var aIdProp) == true
            ? aIdProp.GetString() : null;
        if (string.IsNullOrEmpty(articleId))
            { SendResponse(id, false, error: "Missing articleId"); return; }

        // Same single-name check as notes, plus reserved device names.
        var safeArticleId = Path.GetFileName(articleId);
        if (safeArticleId != articleId || string.IsNullOrEmpty(safeArticleId) ||
            WindowsReservedNames.Contains(Path.GetFileNameWithoutExtension(safeArticleId)))
            { SendResponse(id, false, error: "Invalid articleId"); return; }

        try
        {
            // A missing article and one with null content both give "Article not found".
            var content = kb.GetArticleById(safeArticleId)?.ContentMd;
            if (content == null)
                { SendResponse(id, false, error: "Article not found"); return; }

            SendResponse(id, true, data: new { articleId = safeArticleId, content });
        }
        catch (Exception ex)
        {
            OnError?.Invoke("KB get error: " + ex.Message);
            SendResponse(id, false, error: "Knowledge base read failed");
        }
    }

    // --- v4 Deploy ---

    private void HandleDeployListScripts(string id)
    {
        var svc = _deployScripts;
        if (svc == null) { SendResponse(id, false, error: "Deploy scripts not available"); return; }

        try
        {
            // Each script is mapped to a flat object; ConfirmBeforeRun is sent as confirm and
            // LastRunUtc as lastRun.
            var scripts = svc.LoadDeployScripts().Select(s => new
            {
                name = s.Name,
                command = s.Command,
                project = s.Project,
                confirm = s.ConfirmBeforeRun,
                lastRun = s.LastRunUtc,
                aiGenerated = s.AiGenerated,
                verified = s.Verified
            }).ToArray();
            SendResponse(id, true, data: new { scripts });
        }
        catch (Exception ex)
        {
            OnError?.Invoke("Deploy list error: " + ex.Message);
            SendResponse(id, false, error: "Deploy list failed");
        }
    }
}
