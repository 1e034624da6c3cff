namespace QuaraLia.Core.Models;

/// <summary>
/// How an Alias fires: the three first-class kinds the team decided
/// to ship INSTEAD of four generic Binding Kinds. <see cref="Schedule"/>
/// dispatcher-fires a cron/interval at a target (the existing Schedule);
/// <see cref="Chat"/> serves "Roadmap orchestrate"-class commands deterministically
/// without a worker spawn; <see cref="SubChat"/> defers to a later unit.
///
/// Persisted as the enum text ("Schedule"/"Chat"/"SubChat"); keep the order stable —
/// adding a member must keep the existing ones' JSON/DB strings intact.
/// </summary>
public enum AliasKind
{
    /// <summary>
    /// Stored as text, so renaming a member orphans every persisted row using the old name.
    /// </summary>
    Schedule,
    Chat,
    SubChat,
}
