/*
 * Declares the single-file format tool: its name, description, a JSON schema requiring a string
 * path, and an argument table marking path as ArgType.Path. Running it is left to AbstractToolBase
 * with the shared resolver and process runner.
 */
using System.Collections.Generic;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Models;

namespace QuaraLia.Services.Executor
{
    public sealed class FormatFileTool : AbstractToolBase
    {
        public FormatFileTool(AbstractToolResolver resolver, AbstractToolProcessRunner processRunner)
            : base(resolver, processRunner) { }

        public override string ToolName => "format.file";

        /// <summary>
        /// A new dictionary is built on every access, so changes a caller makes to it never reach
        /// later reads.
        /// </summary>
        public override Dictionary<string, ArgType> ArgDefinitions => new()
        {
            ["path"] = ArgType.Path
        };

        public override string Description => "Format a single file";

        public override string ParametersSchemaJson =>
            """
            {"type":"object","properties":{"path":{"type":"string","description":"Path to the file to format"}},"required":["path"]}
            """;
    }
}
