using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>The descriptor's string form of a <see cref="TeamPipelineReason"/> (camelCase, as every mesh enum).</summary>
public static class TeamPipelineReasonWire
{
    public static string ToWire(TeamPipelineReason reason) =>
        JsonNamingPolicy.CamelCase.ConvertName(reason.ToString());
}
