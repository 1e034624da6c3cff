/*
 * An immutable value pairing an orchestrator state with an active-phase flag and a label.
 */
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

public readonly record struct TeamActivitySnapshot(OrchestratorState State, bool HasActivePhase, string Label);
