/*
 * Declares the project linter tool for the shared tool base; its schema accepts no arguments.
 */
namespace QuaraLia.Services.Executor;

public sealed class LintTool : AbstractToolBase
{
    public LintTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
        : base(resolver, processRunner) { }

    public override string ToolName => "lint";

    public override string Description => "Run project linter in check mode";
    public override string ParametersSchemaJson => """
        {"type":"object","properties":{},"required":[]}
        """;
}
