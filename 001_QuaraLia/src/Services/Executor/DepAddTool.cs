/*
 * Declares the "dep.add" tool, whose one "package" argument is typed Package in ArgDefinitions and
 * required by the JSON schema. ArgSanitizer's Package rules forbid whitespace in such values.
 */
namespace QuaraLia.Services.Executor;

public sealed class DepAddTool : AbstractToolBase
{
    public DepAddTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
        : base(resolver, processRunner) { }

    public override string ToolName => "dep.add";
    public override Dictionary<string, ArgType> ArgDefinitions => new() { ["package"] = ArgType.Package };
    public override string Description => "Add a package dependency";
    public override string ParametersSchemaJson =>
        """{"type":"object","properties":{"package":{"type":"string","description":"Package name to add"}},"required":["package"]}""";
}
