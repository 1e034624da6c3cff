namespace QuaraLia.Core.Models;

/// <summary>
/// One child task of an epic as the planner proposed it; held on the epic until the children
/// are materialised as backlog features.
/// </summary>
public class SubTaskPlan
{
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";
    public List<string> DependsOn { get; set; } = new();
}
