/*
 * A safety decision with its headline and reason, plus a record of item and machine counts.
 */
namespace QuaraLia.Core.Models;

public record SafetyVerdict(
    SafetyAction Action,
    SafetyVerdictKind Kind,
    string Headline,
    string Reason);

public record SafetyInputs(
    int LocalItemCount,
    int RemoteItemCount,
    int UnreachableMachineCount,
    bool UpdateOrCliSwapInProgress);
