namespace QuaraLia.Models;

/// <summary>Whose tools and prompt an OpenAI-compatible agent gets: the managing chat's or a task executor's.</summary>
public enum RoleScope
{
    Manager,
    Executor
}
