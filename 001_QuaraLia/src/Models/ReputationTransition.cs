using QuaraLia.Core.Models;
using System;

namespace QuaraLia.Models
{
    /// <summary>
    /// A change of an identity's trust profile.
    /// </summary>
    public record ReputationTransition(
        DateTime Date,
        TrustProfile From,
        TrustProfile To,
        string By,
        string Reason);

    /// <summary>
    /// One unit of negative pressure on an identity.
    /// </summary>
    public record ReputationIncident(
        DateTime Date,
        string Kind,
        IncidentSeverity Severity,
        string Description,
        string? TaskId = null);
}
