/*
 * Declares the "test.single" tool; its behaviour comes from AbstractToolBase, and this class sets
 * only its name, description, schema and one string argument, filter.
 */
namespace QuaraLia.Services.Executor;

public sealed class TestSingleTool : AbstractToolBase
{
    public TestSingleTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner) : base(resolver, processRunner) { }
    public override string ToolName => "test.single";
    /// <summary>
    /// ArgDefinitions and the JSON schema both describe filter; changing one without the other
    /// makes them disagree.
    /// </summary>
    public override Dictionary<string, ArgType> ArgDefinitions => new() { ["filter"] = ArgType.String };
    public override string Description => "Run a single test by filter";
    public override string ParametersSchemaJson => """{"type":"object","properties":{"filter":{"type":"string","description":"Test name or filter pattern"}},"required":["filter"]}""";
}
