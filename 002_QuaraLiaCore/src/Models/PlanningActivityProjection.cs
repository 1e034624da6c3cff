namespace QuaraLia.Core.Models;

/// <summary>
/// Builds <see cref="ActivityEntry"/> records from the Planning cockpit's two stream
/// buckets, all of kind <see cref="ProjectActivityKind.Planning"/>.
/// </summary>
public static class PlanningActivityProjection
{
    /// <summary>
    /// Project the two passive cockpit buckets into a flat activity stream. Each entry's
    /// <c>Label</c> comes from <paramref name="labelResolver"/>; <paramref name="startedAtResolver"/>
    /// surfaces the cockpit-side timestamp when known.
    /// </summary>
    /// <param name="planningFeatureIds">Ids owned by the Planning bucket.</param>
    /// <param name="discussionFeatureIds">Ids owned by the Discussion bucket.</param>
    /// <param name="labelResolver">Resolves a feature id to its display label.</param>
    /// <param name="startedAtResolver">Resolves a feature id to its activity-start UTC, or <c>null</c>.</param>
    /// <param name="projectPathResolver">Resolves a feature id to the project path it lives under.</param>
    public static IEnumerable<ActivityEntry> Project(
        IEnumerable<string> planningFeatureIds,
        IEnumerable<string> discussionFeatureIds,
        Func<string, string> labelResolver,
        Func<string, DateTime?> startedAtResolver,
        Func<string, string> projectPathResolver)
    {
        // This is an iterator, so these argument checks run only when enumeration starts, not when
        // Project is called.
        ArgumentNullException.ThrowIfNull(planningFeatureIds);
        ArgumentNullException.ThrowIfNull(discussionFeatureIds);
        ArgumentNullException.ThrowIfNull(labelResolver);
        ArgumentNullException.ThrowIfNull(startedAtResolver);
        ArgumentNullException.ThrowIfNull(projectPathResolver);

        // Planning ids come before Discussion ids. Ids are not de-duplicated, so an id in both
        // buckets yields two entries. Every resolver runs again on each enumeration.
        foreach (var id in planningFeatureIds)
            yield return Build(id);
        foreach (var id in discussionFeatureIds)
            yield return Build(id);

        // Both buckets map to the Planning kind, with no chat or role attached.
        ActivityEntry Build(string id) => new(
            ProjectActivityKind.Planning,
            labelResolver(id),
            startedAtResolver(id),
            projectPathResolver(id),
            ChatId: null,
            Role: null,
            FeatureId: id);
    }
}
