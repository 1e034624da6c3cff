/*
 * Maps each audit kind to the tool names its run must not use. Completeness and Legal audits get
 * the shared write deny list. Bugs, Security, Performance and Feature get null, so this policy
 * adds no deny list for them.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Mesh;

/// <summary>Which tools an audit run may not use. Report-only audits are denied the file-writing tools.</summary>
public static class AuditToolPolicy
{
    public static readonly IReadOnlyList<string> ReportOnlyWriteDenyList = new[] { "Write", "Edit", "MultiEdit", "NotebookEdit" };

    /// <summary>
    /// An AuditKind with no case throws instead of silently taking either answer, so a newly added
    /// kind fails here until it is given an explicit decision.
    /// </summary>
    public static IReadOnlyList<string>? DisallowedToolsFor(AuditKind kind) => kind switch
    {
        AuditKind.Bugs => null,
        AuditKind.Security => null,
        AuditKind.Performance => null,
        AuditKind.Completeness => ReportOnlyWriteDenyList,
        AuditKind.Legal => ReportOnlyWriteDenyList,
        AuditKind.Feature => null,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
            "AuditToolPolicy has no decision for this AuditKind — add an explicit case."),
    };
}
