namespace QuaraLia.Core.Models;

/// <summary>A gate waits in the queue (Pending), holds it (Active), has let it pass (Released) or failed its action (Failed).</summary>
public enum QueueGateStatus { Pending, Active, Released, Failed }
