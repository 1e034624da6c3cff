/*
 * Pairs a role name with the CognitId currently assigned to it.
 */
namespace QuaraLia.Core.Models;

public class RoleAssignment
{
    public string Role { get; set; } = "";
    public string? CognitId { get; set; }  // null = freed slot
}
