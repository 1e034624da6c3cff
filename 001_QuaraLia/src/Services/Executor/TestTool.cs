/*
 * Declares the "test" tool, which takes no arguments; everything apart from its name, description
 * and schema comes from AbstractToolBase.
 */
namespace QuaraLia.Services.Executor;

public sealed class TestTool : AbstractToolBase
{
    public TestTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner) : base(resolver, processRunner) { }
    public override string ToolName => "test";
    public override string Description => "Run project test suite";
    /// <summary>
    /// The schema lists no properties, and ArgDefinitions is not overridden.
    /// </summary>
    public override string ParametersSchemaJson => """{"type":"object","properties":{},"required":[]}""";
}
