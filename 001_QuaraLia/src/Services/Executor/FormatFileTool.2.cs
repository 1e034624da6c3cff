/*
 * Declares the single-file formatting tool for the shared process-running tool base, taking one
 * "path" argument typed as a path.
 */
namespace QuaraLia.Services.Executor;

public sealed class FormatFileTool : AbstractToolBase
{
    public FormatFileTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
        : base(resolver, processRunner) { }

    public override string ToolName => "format.file";

    /// <summary>
    /// A new dictionary is built on every access, so callers cannot change the definition another
    /// caller sees.
    /// </summary>
    public override Dictionary<string, ArgType> ArgDefinitions => new Dictionary<string, ArgType>
    {
        ["path"] = ArgType.Path,
    };

    public override string Description => "Format a single file";
    public override string ParametersSchemaJson => """
        {"type":"object","properties":{"path":{"type":"string","description":"Path to the file to format"}},"required":["path"]}
        """;
}
