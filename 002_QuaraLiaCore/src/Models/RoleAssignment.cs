/*
 * Pairs a role name, empty by default, with a nullable id.
 */
namespace QuaraLia.Core.Models;

public class RoleAssignment
{
    public string Role { get; set; } = "";
    public string? CognitId { get; set; }
}
