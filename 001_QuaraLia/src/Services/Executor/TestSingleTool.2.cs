/*
 * Declares the test.single tool, whose schema requires one string argument, filter. The class only
 * supplies its name, description, argument type and schema, so any running is done by the base
 * class it extends with the given resolver and process runner.
 */
using System.Collections.Generic;

namespace QuaraLia.Services.Executor;

/// <summary>
/// TestSingleTool: führt einen einzelnen Test per Filter aus.
/// </summary>
public sealed class TestSingleTool : AbstractToolBase
{
    public TestSingleTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
        : base(resolver, processRunner) { }

    public override string ToolName => "test.single";

    public override Dictionary<string, ArgType> ArgDefinitions => new Dictionary<string, ArgType>
    {
        ["filter"] = ArgType.String
    };

    public override string Description => "Run a single test by filter";

    public override string ParametersSchemaJson =>
        """{"type":"object","properties":{"filter":{"type":"string","description":"Test name or filter pattern"}},"required":["filter"]}""";
}
