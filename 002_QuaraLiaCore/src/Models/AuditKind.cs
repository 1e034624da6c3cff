namespace QuaraLia.Core.Models;

public enum AuditKind
{
    Bugs,
    Security,
    Performance,
    Completeness,
    Legal,
    /// <summary>Review of one feature's work (DevReviewSession's default), not a project audit.</summary>
    Feature
}
