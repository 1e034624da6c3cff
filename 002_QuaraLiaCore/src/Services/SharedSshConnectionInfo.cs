namespace QuaraLia.Core.Services;

/// <summary>A connection another user shared with this one, as the cloud SSH API lists it.</summary>
public class SharedSshConnectionInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Username { get; set; } = "";
    public string AuthMethod { get; set; } = "";
    public string OwnerEmail { get; set; } = "";
    public string OwnerUserId { get; set; } = "";
}
