/*
 * Declares the project-wide format tool for AbstractToolBase to run. Its schema takes no
 * arguments, and the dispatcher's table grants it only to WorkerL1 and WorkerL2.
 */
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor
{
    public sealed class FormatTool : AbstractToolBase
    {
        public FormatTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
            : base(resolver, processRunner) { }

        public override string ToolName => "format";

        public override string Description => "Run project code formatter";

        public override string ParametersSchemaJson =>
            """
            {"type":"object","properties":{},"required":[]}
            """;
    }
}
