/*
 * Eight states of the whole orchestration, from running through pausing, paused, idle and stopped.
 */
namespace QuaraLia.Services.Orchestration;
public enum GlobalOrchestrationState { Running, PausePending, SoftPaused, HardPaused, PausedForLimit, PausedForOffline, Idle, Stopped }
