using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace QuaraLia.Core.Services;

// Preambulul injectat la Send. Ordine de compoziție: articole obligatorii → registrul de
// proiecte → [context documente] → [acces SSH] → [seif de secrete] → [previzualizare PDF din
// cache] → [feedback blocant] → notificări review sub-chat → decision log.
public sealed class ChatPreambleComposer
{
    private readonly DevKbService? _devKb;
    private readonly ProjectRegistryService? _projectRegistry;
    private readonly DocumentsProjectService? _documentsProject;
    private readonly InstructionsService? _instructions;

    /// <summary>Subchat review notification descriptions injected to inform the model how to handle publish/escalation events.</summary>
    internal const string SubchatReviewNotificationsBlock =
        "<subchat-review-notifications>\nYou may receive system notifications about SubChat code reviews:\n- \"✓ Review sub-chat completed\" — verify the changed files and accept the work, or request another review round.\n- \"⚠ Reviewer escalation\" — use `iml-api escalation.getContext` to read context, then reply with `iml-api escalation.respond`. If unsure, ask the user first and forward their answer.\n</subchat-review-notifications>";

    private readonly System.Func<Task<SshFormatInputs>>? _sshInputsProvider;
    private readonly SecretVaultService? _secretVault;
    private readonly PdfSidecarService? _pdfSidecar;
    private readonly TeamFeedbackService? _teamFeedback;
    private readonly DecisionLogService? _decisionLog;

    /// <summary>
    /// Every dependency is optional; a null one only drops its section from the preamble.
    /// </summary>
    public ChatPreambleComposer(DevKbService? devKb = null,
                                ProjectRegistryService? projectRegistry = null,
                                DocumentsProjectService? documentsProject = null,
                                InstructionsService? instructions = null,
                                Func<Task<SshFormatInputs>>? sshInputsProvider = null,
                                SecretVaultService? secretVault = null,
                                PdfSidecarService? pdfSidecar = null,
                                TeamFeedbackService? teamFeedback = null,
                                DecisionLogService? decisionLog = null)
    {
        _devKb = devKb;
        _projectRegistry = projectRegistry;
        _documentsProject = documentsProject;
        _instructions = instructions;
        _sshInputsProvider = sshInputsProvider;
        _secretVault = secretVault;
        _pdfSidecar = pdfSidecar;
        _teamFeedback = teamFeedback;
        _decisionLog = decisionLog;
    }

    /// <summary>
    /// Composes required articles + registry + optional documents/SSH/secrets sections when non-executor.
    /// Executor chats omit documents/SSH/secrets sections (restricted scope).
    /// Returns composition result (ComposeResult record).
    /// </summary>
    public async Task<ComposeResult> ComposeAsync(ComposeRequest req)
    {
        string? workingDirectory = req.WorkingDirectory;
        bool isExecutor = req.IsExecutor;

        var sb = new StringBuilder();

        // 1. Required articles
        Append(sb, string.Empty, _devKb?.BuildRequiredArticlesSection());

        // 2. Project registry (filtered for executor)
        var registry = _projectRegistry?.BuildLazyRegistrySummary(workingDirectory);
        if (!string.IsNullOrEmpty(registry))
        {
            var projectSection = "<project-registry>\n" + registry + "\n</project-registry>";
            // Executor chat: filter registry to own project only
            if (isExecutor && req.ExecutorProjectRoot is not null)
            {
                // A null filter result becomes empty, and Append then drops the whole registry
                // section.
                projectSection = ExecutorRegistryFilter.FilterProjectRegistry(projectSection, req.ExecutorProjectRoot) ?? string.Empty;
            }
            Append(sb, "\n\n", projectSection);
        }

        // 3. Documents-by-project context (non-executor only)
        if (!isExecutor)
        {
            // With an empty separator, a documents section that follows other text is appended as
            // is; any spacing before it comes from the section text.
            Append(sb, string.Empty, DocumentsPreambleFormatter.BuildDocumentsContextSection(
                _documentsProject, _instructions, workingDirectory));
        }

        // 4. SSH access section (non-executor only)
        if (!isExecutor && _sshInputsProvider is not null)
        {
            // A null result from the provider skips the SSH section rather than failing.
            var sshInputs = await _sshInputsProvider().ConfigureAwait(false);
            var sshSection = sshInputs is not null ? SshPreambleFormatter.BuildSection(sshInputs) : null;
            if (!string.IsNullOrEmpty(sshSection))
            {
                Append(sb, "\n\n", "<ssh-access>\n" + sshSection + "\n</ssh-access>");
            }
        }

        // 5. Secrets vault disclosure (names/purpose/projects/state only — NO plaintext, ever)
        if (!isExecutor && _secretVault is not null)
        {
            // The section and the expiry warnings are appended independently; either may be
            // absent.
            Append(sb, "\n\n", _secretVault.BuildPreambleSection());
            Append(sb, "\n\n", _secretVault.BuildExpiredWarnings());
        }

        // 6. PDF attachments preview via sidecar cache (cache lookup only, NO parsing at send)
        if (_pdfSidecar is not null && req.Attachments is { Count: > 0 })
        {
            // Paths are de-duplicated case-insensitively, so a PDF attached twice is listed once.
            var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var items = new List<(string FileName, QuaraLia.Core.Models.PdfSidecarInfo Info)>();
            foreach (var a in req.Attachments)
            {
                var path = a.FilePath;
                if (string.IsNullOrEmpty(path)) continue;
                // The extension test ignores case, so .PDF files are previewed too.
                if (!string.Equals(System.IO.Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase)) continue;
                if (!emitted.Add(path)) continue;
                var info = _pdfSidecar.TryGetCached(path);
                // Only PDFs already in the sidecar cache are listed; others are skipped without
                // parsing.
                if (info is null) continue;
                items.Add((a.FileName, info));
            }
            // Called even when no attachment matched; Append drops a null or empty result.
            var pdfSection = PdfSidecarService.BuildPreambleSection(items);
            Append(sb, "\n\n", pdfSection);
        }

        // 7. Blocking feedback reports
        List<string>? teamFeedbackReportIds = null;
        if (_teamFeedback is not null)
        {
            var (feedbackSection, materializedIds) = _teamFeedback.BuildPreambleSection(workingDirectory);
            if (!string.IsNullOrEmpty(feedbackSection))
            {
                Append(sb, "\n\n", feedbackSection);
                // Only record ids when the section was actually emitted.
                teamFeedbackReportIds = materializedIds;
            }
        }

        // 8. Subchat review notifications
        Append(sb, "\n\n", SubchatReviewNotificationsBlock);

        // 9. Decision log (after the feedback section).
        Append(sb, "\n\n", _decisionLog?.BuildPreambleSection(workingDirectory));

        // Callers always get a list, empty when no feedback section was emitted.
        return new ComposeResult(sb.ToString(), teamFeedbackReportIds ?? new List<string>());
    }

    /// <summary>
    /// Null or empty sections are skipped. The first section written gets no separator and loses
    /// its leading newlines, so the preamble never starts with blank lines whichever optional
    /// sections are absent.
    /// </summary>
    private static void Append(StringBuilder sb, string separator, string? section)
    {
        if (string.IsNullOrEmpty(section))
        {
            return;
        }

        if (sb.Length == 0)
        {
            sb.Append(section.TrimStart('\n'));
        }
        else
        {
            sb.Append(separator).Append(section);
        }
    }
}
