namespace QuaraLia.Core.Models;

/// <summary>
/// Minimal wrapper over SSH.NET's SftpFile — decoupled so the browser UI doesn't
/// directly depend on Renci.SshNet classes.
/// </summary>
public class SftpFileInfo
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public bool IsSymbolicLink { get; set; }
    public long Size { get; set; }
    /// <summary>
    /// Stays DateTime.MinValue until assigned; Size likewise starts at zero and Permissions empty.
    /// </summary>
    public DateTime LastModified { get; set; }
    public string Permissions { get; set; } = "";
}
