using System.Text.Json;
namespace QuaraLia.Core.Services.Experience;
/// <summary>
/// Kinds of maintenance step applied to learned cases and rules.
/// </summary>
public enum MaintenanceActionType { MergeCases, DeleteCase, AddRule, UpdateTrigger }
