/*
 * Declares the project linter tool for AbstractToolBase to run. Its schema takes no arguments, and
 * the dispatcher's table grants it only to WorkerL1 and WorkerL2.
 */
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor
{
    public sealed class LintTool : AbstractToolBase
    {
        public LintTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
            : base(resolver, processRunner) { }

        public override string ToolName => "lint";

        public override string Description => "Run project linter in check mode";

        public override string ParametersSchemaJson =>
            """
            {"type":"object","properties":{},"required":[]}
            """;
    }
}
