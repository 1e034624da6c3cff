namespace QuaraLia.Core.Models;

public enum AuditKind
{
    Bugs,
    Security,
    Performance,
    Completeness,
    Legal
}
