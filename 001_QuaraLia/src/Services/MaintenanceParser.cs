/*
 * Immutable records hold one maintenance action between a source and a target case, and a result
 * bundling actions, report and full text.
 */
using QuaraLia.Core.Services.Experience;

namespace QuaraLia.Services;

public record MaintenanceAction(
    MaintenanceActionType Type,
    string SourceCaseId,
    string TargetCaseId,
    string Content,
    string Reason);

public record MaintenanceResult(
    bool HasActions,
    List<MaintenanceAction> Actions,
    string Report,
    string FullText);
