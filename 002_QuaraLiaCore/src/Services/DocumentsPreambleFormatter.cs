namespace QuaraLia.Core.Services;

/// <summary>
/// When the chat works in the shared Documents project, the preamble carries that project's
/// <c>CONTEXT.md</c> as a <c>&lt;documents-context&gt;</c> section (with its own leading blank
/// line). Null for any other folder or when the file is missing or empty.
/// </summary>
public static class DocumentsPreambleFormatter
{
    public static string? BuildDocumentsContextSection(DocumentsProjectService? documentsProject,
        InstructionsService? instructions, string? workingDirectory)
    {
        if (documentsProject is null || instructions is null || string.IsNullOrEmpty(workingDirectory)) return null;
        if (!documentsProject.IsDocumentsProject(workingDirectory)) return null;
        var context = instructions.ReadFile(Path.Combine(workingDirectory, "CONTEXT.md"));
        if (string.IsNullOrWhiteSpace(context)) return null;
        return "\n\n<documents-context>\n" + context.Trim() + "\n</documents-context>";
    }
}
