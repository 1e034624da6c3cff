/*
 * Declares the "build" tool: no parameters, an empty JSON schema, and the resolver and process
 * runner handed to AbstractToolBase.
 */
namespace QuaraLia.Services.Executor;

public sealed class BuildTool : AbstractToolBase
{
    public BuildTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
        : base(resolver, processRunner) { }

    public override string ToolName => "build";
    public override string Description => "Run project build command";
    public override string ParametersSchemaJson => """{"type":"object","properties":{},"required":[]}""";
}
