namespace QuaraLia.Services.Executor;

/// <summary>
/// Dedizierter TestTool: führt die Test-Suite des Projekts aus.
/// </summary>
public sealed class TestTool : AbstractToolBase
{
    public TestTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner) 
        : base(resolver, processRunner) { }

    /// <summary>
    /// This name is the tool identifier the agent calls; it must stay distinct from "test.single".
    /// </summary>
    public override string ToolName => "test";

    public override string Description => "Run project test suite";

    /// <summary>
    /// An empty properties object means the agent can only run the whole suite, with no arguments.
    /// </summary>
    public override string ParametersSchemaJson =>
        """{"type":"object","properties":{},"required":[]}""";
}
