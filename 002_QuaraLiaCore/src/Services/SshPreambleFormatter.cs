using System.Text;

namespace QuaraLia.Core.Services;

/// <summary>
/// Builds the body of the preamble's <c>&lt;ssh-access&gt;</c> section: the saved connections by
/// name (no secrets) and how the agent reaches them. Null when there are none.
/// </summary>
public static class SshPreambleFormatter
{
    public static string? BuildSection(SshFormatInputs inputs)
    {
        var usable = inputs.Connections.Where(c => !string.IsNullOrWhiteSpace(c.Host)).ToList();
        if (usable.Count == 0) return null;
        var sb = new StringBuilder();
        sb.AppendLine("SSH connections saved in QuaraLia (credentials stay in QuaraLia; run commands with `iml-api ssh.exec`, list them with `iml-api ssh.list`):");
        foreach (var c in usable)
        {
            var name = string.IsNullOrWhiteSpace(c.Name) ? c.Host : c.Name;
            var user = string.IsNullOrWhiteSpace(c.Username) ? "" : c.Username + "@";
            sb.Append("- ").Append(name).Append(": ").Append(user).Append(c.Host);
            if (c.Port != 22) sb.Append(':').Append(c.Port);
            if (c.NeedsCredentialSetup) sb.Append(" (credentials not set up yet)");
            sb.AppendLine();
        }
        return sb.ToString().TrimEnd();
    }
}
