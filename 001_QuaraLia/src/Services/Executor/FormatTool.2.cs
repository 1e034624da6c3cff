/*
 * Declares the project-wide formatter tool for the shared tool base; its schema accepts no
 * arguments.
 */
namespace QuaraLia.Services.Executor;

public sealed class FormatTool : AbstractToolBase
{
    public FormatTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
        : base(resolver, processRunner) { }

    public override string ToolName => "format";

    public override string Description => "Run project code formatter";
    public override string ParametersSchemaJson => """
        {"type":"object","properties":{},"required":[]}
        """;
}
