using System.Collections.Generic;
using QuaraLia.Core.Models;

namespace QuaraLia.Models
{
    /// <summary>
    /// Per-identity trust-score record with its incidents, profile
    /// transitions and task counters.
    /// </summary>
    public class ReputationRecord
    {
        public string Identity { get; set; } = "";
        public TrustProfile Profile { get; set; }
        /// <summary>
        /// Both lists start empty and are null only if a caller assigns null.
        /// </summary>
        public List<ReputationIncident> Incidents { get; set; } = new();
        public List<ReputationTransition> Transitions { get; set; } = new();
        /// <summary>Audit-log reference. Empty string when none has been
        /// set.</summary>
        public string AuditLogRef { get; set; } = "";

        /// <summary>
        /// Nothing here ties TasksTotal to the other counters. Callers keep them consistent.
        /// </summary>
        public int TasksTotal { get; set; }
        public int TasksSucceeded { get; set; }
        public int TasksEscalated { get; set; }
        public int TasksFailed { get; set; }
    }
}
