namespace QuaraLia.Models;

/// <summary>Where a QA bug ticket stands in its find-fix-retest cycle.</summary>
public enum BugStatus
{
    Found,
    Open,
    Triaging,
    Assigned,
    Investigating,
    Fixing,
    Retesting,
    Returned
}
