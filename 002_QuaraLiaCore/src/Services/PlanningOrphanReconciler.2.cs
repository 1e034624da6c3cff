/*
 * Finds backlog features stuck in Planning without a usable planner, re-dispatches them a limited
 * number of times and archives those that run out of attempts. Sweep walks one project's features
 * and decides for each whether it is an orphan. It then either archives the feature or bumps its
 * attempt counter and hands it to the injected re-dispatch callback. The only state kept between
 * sweeps is the attempt count and last attempt time on each feature record. Both are written
 * through the backlog service so that every change re-checks the current status, and
 * ResetOrphanCounter clears them.
 */
using System;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services
{

    /// <summary>
    /// Recovery for features stuck in the "Planning" state with no live
    /// planner session behind them.
    ///
    /// A planner that is alive but has been running longer than
    /// <see cref="MaxPlanningWallClock"/> is force-stopped and treated as an
    /// orphan. Orphans are re-dispatched at most <see cref="MaxAttempts"/>
    /// times, with at least <see cref="MinAttemptSpacing"/> between counter
    /// increments, and are archived once the attempts are used up. The
    /// counter bump goes through <c>_backlog.ModifyFeature</c> and re-checks
    /// <c>Status==Planning</c> there, so it is skipped when the feature has
    /// moved on in the meantime.
    /// </summary>
    public class PlanningOrphanReconciler
    {
        public const int MaxAttempts = 3;

        /// <summary>
        /// Counter bumps closer together than this are skipped. For example, a last attempt 60s ago
        /// is skipped, while one 75s ago goes ahead because the check is strictly less-than.
        /// </summary>
        public static readonly TimeSpan MinAttemptSpacing = TimeSpan.FromSeconds(75);
        public static readonly TimeSpan MaxPlanningWallClock = TimeSpan.FromMinutes(10);

        private const string LogCategory = "ORPHAN_SWEEP";

        private readonly BacklogService _backlog;
        private readonly Func<string, bool> _isLivePlanner;
        private readonly Action<BacklogFeature> _redispatch;
        private readonly Func<DateTime> _clock;
        /// <summary>
        /// Optional; when this lookup is not supplied, a live planner is never treated as an
        /// orphan.
        /// </summary>
        private readonly Func<string, DateTime?> _getPlanningStartedAt;
        private readonly Action<string> _forceStopPlanner;

        public PlanningOrphanReconciler(
            BacklogService backlog,
            Func<string, bool> isLivePlanner,
            Action<BacklogFeature> redispatch,
            Func<DateTime> clock = null,
            Func<string, DateTime?> getPlanningStartedAt = null,
            Action<string> forceStopPlanner = null)
        {
            _backlog = backlog;
            _isLivePlanner = isLivePlanner;
            _redispatch = redispatch;
            // Defaults to UTC; a fixed clock can be injected instead.
            _clock = clock ?? (() => DateTime.UtcNow);
            _getPlanningStartedAt = getPlanningStartedAt;
            _forceStopPlanner = forceStopPlanner;
        }

        public void Sweep(string projectPath)
        {
            foreach (var feature in _backlog.GetFeatures(projectPath))
            {
                if (feature.Status != FeatureStatus.Planning)
                    continue;

                // The clock is read once per feature, so every comparison for that feature uses
                // the same instant.
                var now = _clock();
                // The log name falls back from title to raw idea to id.
                var name = feature.Title ?? feature.RawIdea ?? feature.Id;

                if (_isLivePlanner(feature.Id))
                {
                    // A live planner only counts as an orphan once it has been
                    // running longer than the wall-clock limit.
                    var startedAt = _getPlanningStartedAt?.Invoke(feature.Id);
                    // With no known start time, a live planner cannot be judged hung, so the
                    // feature is left alone.
                    if (startedAt is not DateTime started)
                        continue;
                    if (!(now - started > MaxPlanningWallClock))
                        continue;

                    // After the force-stop, control falls through to the same archive or
                    // re-dispatch path as a feature with no live planner.
                    _forceStopPlanner?.Invoke(feature.Id);
                    CoreDiagnostics.Log(LogCategory,
                        $"Force-stopped hung planner '{name}' " +
                        $"(id={feature.Id}) (alive {(int)(now - started).TotalSeconds}s, no progress).");
                }

                if (feature.PlanningOrphanAttempts >= MaxAttempts)
                {
                    try
                    {
                        var archived = _backlog.ArchiveFeature(feature.Id, f =>
                        {
                            // This check runs against the stored feature, not the swept copy.
                            // Returning false leaves it unarchived, and the sweep moves on without
                            // logging.
                            if (f.Status != FeatureStatus.Planning || f.PlanningOrphanAttempts < MaxAttempts)
                                return false;
                            f.RejectionReason = "Auto-archived: planning orphaned - no live planner session after 3 attempts";
                            return true;
                        });
                        if (!archived)
                            continue;
                    }
                    catch (InvalidOperationException)
                    {
                        // An InvalidOperationException from archiving is swallowed, so one feature
                        // cannot abort the rest of the sweep.
                        continue;
                    }

                    CoreDiagnostics.Log(LogCategory,
                        $"Auto-archived planning orphan '{name}' " +
                        $"(id={feature.Id}) after {feature.PlanningOrphanAttempts} attempts.");
                    continue;
                }

                // Uses the swept copy's timestamp; a feature that was never attempted has none and
                // passes straight through.
                if (feature.LastPlanningOrphanAttemptAt is DateTime lastAttempt
                    && now - lastAttempt < MinAttemptSpacing)
                    continue;

                // Set only when the increment actually happens, so a feature that left Planning or
                // reached the limit in the meantime is not re-dispatched.
                var stillOrphan = false;
                _backlog.ModifyFeature(feature.Id, f =>
                {
                    if (f.Status != FeatureStatus.Planning || f.PlanningOrphanAttempts >= MaxAttempts)
                        return;
                    f.PlanningOrphanAttempts++;
                    f.LastPlanningOrphanAttemptAt = now;
                    stillOrphan = true;
                });

                if (!stillOrphan)
                    continue;

                try
                {
                    // The counter is already bumped, so a throwing re-dispatch still uses up an
                    // attempt. With counts 0, 1 and 2 the feature is re-dispatched; once it
                    // reaches 3, the next sweep archives it.
                    _redispatch(feature);
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log(LogCategory,
                        "Re-dispatch threw for planning orphan id=" + feature.Id + ": " + ex.Message);
                    continue;
                }

                CoreDiagnostics.Log(LogCategory,
                    $"Re-dispatched planning orphan '{name}' " +
                    $"(id={feature.Id}), attempt {feature.PlanningOrphanAttempts + 1}/{MaxAttempts}.");
            }
        }

        /// <summary>
        /// Zeroes the count and clears the timestamp, so the next sweep may re-dispatch the feature
        /// at once, with a full set of attempts.
        /// </summary>
        public void ResetOrphanCounter(string featureId)
        {
            _backlog.ModifyFeature(featureId, f =>
            {
                f.PlanningOrphanAttempts = 0;
                f.LastPlanningOrphanAttemptAt = null;
            });
        }
    }
}
