using Renci.SshNet.Sftp;

namespace QuaraLia.Core.Services;

public static class SftpFileAttributesExtensions
{
    /// <summary>The ls-style mode string, e.g. "drwxr-xr-x" for a directory, "-rw-r--r--" for a file.</summary>
    public static string GetPermissionsString(this SftpFileAttributes a) => string.Concat(
        a.IsDirectory ? "d" : a.IsSymbolicLink ? "l" : "-",
        a.OwnerCanRead ? "r" : "-", a.OwnerCanWrite ? "w" : "-", a.OwnerCanExecute ? "x" : "-",
        a.GroupCanRead ? "r" : "-", a.GroupCanWrite ? "w" : "-", a.GroupCanExecute ? "x" : "-",
        a.OthersCanRead ? "r" : "-", a.OthersCanWrite ? "w" : "-", a.OthersCanExecute ? "x" : "-");
}
