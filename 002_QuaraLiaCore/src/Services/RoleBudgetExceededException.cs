namespace QuaraLia.Core.Services;

/// <summary>A role call ran past its time budget on the given target.</summary>
public sealed partial class RoleBudgetExceededException
{
    public RoleBudgetExceededException(string role, TimeSpan elapsed, TimeSpan budget, RoleTarget target)
        : base($"Role '{role}' exceeded its {budget.TotalSeconds:0}s budget after {elapsed.TotalSeconds:0}s on {target.Kind}{(target.MachineId is null ? "" : " " + target.MachineId)}.")
    {
        Role = role;
        Elapsed = elapsed;
        Budget = budget;
        Target = target;
    }
}
