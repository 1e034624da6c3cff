using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// The one center for the queue's canonical order. Every caller consumes
/// these shapes; nobody sorts the queue ad hoc. The persisted
/// BacklogFeature.QueueOrder field is only an input to these sorts.
/// </summary>
public static class QueueOrdering
{
    /// <summary>
    /// Persistent order:
    ///   1. rows with an explicit QueueOrder first, ascending;
    ///   2. rows without a QueueOrder after them;
    ///   3. CreatedAt as the tiebreak.
    /// </summary>
    public static IOrderedEnumerable<BacklogFeature> InPersistentOrder(
        this IEnumerable<BacklogFeature> features) =>
        features
            .OrderBy(f => f.QueueOrder ?? int.MaxValue)
            .ThenBy(f => f.CreatedAt);

    /// <summary>
    /// Execution order: the same persistent sort, but an InProgress row always
    /// goes first.
    /// </summary>
    public static IOrderedEnumerable<BacklogFeature> InExecutionOrder(
        this IEnumerable<BacklogFeature> features) =>
        features
            .OrderByDescending(f => f.Status == FeatureStatus.InProgress)
            .ThenBy(f => f.QueueOrder ?? int.MaxValue)
            .ThenBy(f => f.CreatedAt);

    /// <summary>
    /// Converge one project's apparent queue order into one dense integer
    /// spine. Every row that holds a queue slot receives its ordinal; rows
    /// that hold no slot have their QueueOrder cleared. Returns whether any
    /// row changed; callers own saving the board.
    /// </summary>
    public static bool AssignDenseQueueOrder(
        IEnumerable<BacklogFeature> projectFeatures) =>
        AssignDenseQueueOrder(
            projectFeatures,
            Array.Empty<QueueGate>()).FeaturesChanged;

    /// <summary>
    /// Same canonical sort as <see cref="GetQueueUnits"/>. Parent/group work rows
    /// and gates share one ordinal spine even when they have no dependency
    /// edge between them. Children follow directly after their parent; rows
    /// whose parent holds no slot come last.
    /// </summary>
    public static (bool FeaturesChanged, bool GatesChanged) AssignDenseQueueOrder(
        IEnumerable<BacklogFeature> projectFeatures,
        IEnumerable<QueueGate> projectGates)
    {
        // The inputs are materialized once because they are scanned several times and mutated in
        // place.
        var features = projectFeatures.ToList();
        var gates = projectGates.ToList();
        var heldFeatures = features
            .Where(QueueOrdering.HoldsQueueSlot)
            .ToList();
        var heldGates = gates
            .Where(QueueOrdering.GateHoldsSlot)
            .ToList();

        var units = new List<(int? Order, DateTime CreatedAt,
            BacklogFeature? Feature, QueueGate? Gate)>();
        foreach (var feature in heldFeatures.Where(f => string.IsNullOrEmpty(f.ParentId)))
        {
            units.Add((feature.QueueOrder, feature.CreatedAt, feature, null));
        }
        foreach (var gate in heldGates)
        {
            units.Add((gate.QueueOrder, gate.CreatedAt, null, gate));
        }
        // Unordered units sort after every ordered one. On a full tie, the stable sort keeps
        // features ahead of gates.
        var sortedUnits = units
            .OrderBy(u => u.Order ?? int.MaxValue)
            .ThenBy(u => u.CreatedAt)
            .ToList();

        var sequence = new List<object>(heldFeatures.Count + heldGates.Count);
        var placed = new HashSet<BacklogFeature>();
        foreach (var unit in sortedUnits)
        {
            if (unit.Gate is not null)
            {
                sequence.Add(unit.Gate);
                continue;
            }
            var row = unit.Feature!;
            // A row listed twice in the input keeps its first position.
            if (!placed.Add(row))
            {
                continue;
            }
            sequence.Add(row);
            // Only direct children of a top-level row are pulled up here. Grandchildren, and rows
            // whose parent holds no slot, are left for the trailing loop.
            foreach (var child in QueueOrdering.InPersistentOrder(
                heldFeatures.Where(f => f.ParentId == row.Id)))
            {
                if (placed.Add(child))
                {
                    sequence.Add(child);
                }
            }
        }
        foreach (var row in QueueOrdering.InPersistentOrder(
            heldFeatures.Where(f => !placed.Contains(f))))
        {
            sequence.Add(row);
        }

        var featuresChanged = false;
        var gatesChanged = false;
        // Features and gates share one counter. Example: unit A (order 0) and gate G (order 1),
        // with A's child A1, give A=0, A1=1, G=2.
        for (var i = 0; i < sequence.Count; i++)
        {
            if (sequence[i] is BacklogFeature row)
            {
                // Only real changes are written, so the returned flags stay false when the order
                // was already dense.
                if (row.QueueOrder != i)
                {
                    row.QueueOrder = i;
                    featuresChanged = true;
                }
            }
            else if (sequence[i] is QueueGate gate && gate.QueueOrder != i)
            {
                gate.QueueOrder = i;
                gatesChanged = true;
            }
        }
        // Rows that released their slot, InProgress ones included, lose their order so they no
        // longer reserve a number.
        foreach (var stale in features.Where(f => !QueueOrdering.HoldsQueueSlot(f)))
        {
            if (stale.QueueOrder is not null)
            {
                stale.QueueOrder = null;
                featuresChanged = true;
            }
        }
        foreach (var stale in gates.Where(g => !QueueOrdering.GateHoldsSlot(g)))
        {
            if (stale.QueueOrder is not null)
            {
                stale.QueueOrder = null;
                gatesChanged = true;
            }
        }
        return (featuresChanged, gatesChanged);
    }

    /// <summary>
    /// Assign explicit QueueOrder positions to top-level, queue-holding
    /// features that have no explicit position yet: each newcomer goes
    /// immediately after its highest-ordered `dependsOn` entry, or — with no
    /// ordered dependency — after the last ordered entry. Entries at or after
    /// the chosen slot move down by one. Newcomers are placed oldest first,
    /// a newcomer waiting until its newcomer dependencies are placed.
    /// </summary>
    public static (bool FeaturesChanged, bool GatesChanged) AutoPlaceNewQueueEntries(
        IEnumerable<BacklogFeature> projectFeatures,
        IEnumerable<QueueGate> projectGates)
    {
        var features = projectFeatures.ToList();
        var gates = projectGates.ToList();
        var newcomers = features.Where(f =>
            string.IsNullOrEmpty(f.ParentId) && HoldsQueueSlot(f) && f.QueueOrder is null)
            .ToList();
        if (newcomers.Count == 0)
        {
            return (false, false);
        }
        var byId = new Dictionary<string, BacklogFeature>(StringComparer.Ordinal);
        foreach (var row in features)
        {
            // On duplicate ids the first row wins for dependency lookups.
            byId.TryAdd(row.Id, row);
        }
        var newcomerIds = new HashSet<string>(newcomers.Select(f => f.Id), StringComparer.Ordinal);
        var featuresChanged = false;
        var gatesChanged = false;
        var pending = newcomers.ToList();
        var placed = new HashSet<string>(StringComparer.Ordinal);
        while (pending.Count > 0)
        {
            // Picks the oldest newcomer whose newcomer dependencies are already placed. The
            // ordinal Id tiebreak keeps the choice deterministic when CreatedAt ties.
            var willPlace = pending
                .Where(f => !f.DependsOn.Any(d => newcomerIds.Contains(d) && !placed.Contains(d)))
                .OrderBy(f => f.CreatedAt)
                .ThenBy(f => f.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            // If every pending newcomer waits on another pending newcomer, as in a dependency
            // cycle, the oldest is placed anyway. Each pass removes one row, so the loop always
            // ends.
            willPlace ??= pending.OrderBy(f => f.CreatedAt)
                .ThenBy(f => f.Id, StringComparer.Ordinal)
                .First();
            var newcomer = willPlace;
            var target = PlacementSlot(newcomer, byId, features, gates);
            // Rows and gates with a null QueueOrder compare false and are not shifted; this covers
            // the newcomer itself and the other pending newcomers. Rows that no longer hold a slot
            // but still carry an order are shifted too.
            foreach (var insideTarget in features.Where(f => f.QueueOrder >= target))
            {
                insideTarget.QueueOrder = insideTarget.QueueOrder == null ? null : insideTarget.QueueOrder + 1;
                featuresChanged = true;
            }
            foreach (var insideTarget in gates.Where(g => g.QueueOrder >= target))
            {
                insideTarget.QueueOrder = insideTarget.QueueOrder == null ? null : insideTarget.QueueOrder + 1;
                gatesChanged = true;
            }
            newcomer.QueueOrder = target;
            featuresChanged = true;
            placed.Add(newcomer.Id);
            pending.Remove(newcomer);
        }
        return (featuresChanged, gatesChanged);
    }

    /// <summary>
    /// The slot for a newcomer: one after its highest-ordered dependency, or
    /// one after the highest QueueOrder among all features and gates.
    /// </summary>
    private static int PlacementSlot(
        BacklogFeature newcomer,
        IReadOnlyDictionary<string, BacklogFeature> byId,
        List<BacklogFeature> features,
        List<QueueGate> gates)
    {
        int? depCeiling = null;
        foreach (var depId in newcomer.DependsOn)
        {
            // Dependency ids that are not found, and rows without an order, are ignored. Any
            // feature counts here, child rows included.
            if (byId.TryGetValue(depId, out var dep) && dep.QueueOrder is { } depOrder)
            {
                depCeiling = depCeiling is { } c ? Math.Max(c, depOrder) : depOrder;
            }
        }
        // Example: ordered dependencies at 2 and 5 give slot 6. With none, the slot is one past
        // the highest order on any feature or gate, whether it holds a slot or not. With no orders
        // at all, -1 + 1 = 0.
        return depCeiling is { } ceiling
            ? ceiling + 1
            : features.Select(f => f.QueueOrder)
                .Concat(gates.Select(g => g.QueueOrder))
                .OfType<int>()
                .DefaultIfEmpty(-1)
                .Max() + 1;
    }

    /// <summary>
    /// The queue's units, feature units and gate units merged into a single
    /// ordered list by the same sort (QueueOrder asc, then CreatedAt).
    /// </summary>
    public static List<QueueUnit> GetQueueUnits(
        IEnumerable<BacklogFeature> projectFeatures,
        IEnumerable<QueueGate> projectGates)
    {
        var contributors = new List<(int? Order, DateTime CreatedAt, QueueUnit Unit)>();
        // Only top-level Queued rows contribute. AwaitingUser, Paused and child rows keep
        // their ordinals but are absent from this list, so it can show gaps.
        foreach (var feature in GetQueueRows(projectFeatures))
        {
            contributors.Add((feature.QueueOrder, feature.CreatedAt,
                new QueueUnit(feature.Id, false, feature, null)));
        }
        foreach (var gate in projectGates.Where(QueueOrdering.GateHoldsSlot))
        {
            contributors.Add((gate.QueueOrder, gate.CreatedAt,
                new QueueUnit(gate.Id, true, null, gate)));
        }
        // The sort is stable. On equal order and CreatedAt, a feature precedes a gate because
        // features are added first.
        return contributors
            .OrderBy(c => c.Order ?? int.MaxValue)
            .ThenBy(c => c.CreatedAt)
            .Select(c => c.Unit)
            .ToList();
    }

    /// <summary>
    /// A Failed gate keeps its slot until it moves to another status.
    /// </summary>
    public static bool GateHoldsSlot(QueueGate g) => g.Status is
        QueueGateStatus.Pending or QueueGateStatus.Active
        or QueueGateStatus.Failed;

    /// <summary>
    /// The queue's visible rows: top-level features that are queued,
    /// in persistent order. Child rows are never ordinary queue rows.
    /// </summary>
    public static List<BacklogFeature> GetQueueRows(
        IEnumerable<BacklogFeature> projectFeatures) =>
        projectFeatures.Where(f =>
            string.IsNullOrEmpty(f.ParentId) &&
            f.Status is FeatureStatus.Queued)
            .InPersistentOrder().ToList();

    /// <summary>
    /// Whether a feature holds a queue slot: AwaitingUser, Queued and
    /// Paused rows do; any other status releases the slot.
    /// </summary>
    internal static bool HoldsQueueSlot(BacklogFeature f) => HoldsQueueSlot(f.Status);

    /// <summary>
    /// InProgress is not in this set. Execution order lifts InProgress rows to the front instead.
    /// </summary>
    internal static bool HoldsQueueSlot(FeatureStatus status) =>
        status is FeatureStatus.AwaitingUser
            or FeatureStatus.Queued or FeatureStatus.Paused;
}

/// <summary>
/// One position in the canonical queue: exactly one of the two row shapes is
/// set — a feature (Feature) or a gate (Gate).
/// </summary>
public readonly record struct QueueUnit(
    string Id, bool IsGate, BacklogFeature? Feature, QueueGate? Gate);
