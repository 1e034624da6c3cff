/*
 * Holds a named server's host, port and user, defaulting to 22 and root, plus an optional
 * description and project names.
 */
namespace QuaraLia.Core.Models;

public class ServerInfo
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string User { get; set; } = "root";
    public string? Description { get; set; }
    public List<string> Projects { get; set; } = [];
}
