namespace QuaraLia.Core.Services.Experience;

/// <summary>The four action kinds the maintenance prompt offers ("merge", "delete", "add_rule", "update_trigger").</summary>
public enum MaintenanceActionType { MergeCases, DeleteCase, AddRule, UpdateTrigger }
