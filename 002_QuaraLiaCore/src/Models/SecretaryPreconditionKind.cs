namespace QuaraLia.Core.Models;

/// <summary>What must happen before a deferred secretary finding comes due.</summary>
public enum SecretaryPreconditionKind
{
    Manual,
    TodoClosed,
    BacklogDone,
    RelayTaskDone,
}
