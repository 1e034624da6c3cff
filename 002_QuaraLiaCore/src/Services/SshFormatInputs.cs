using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>What the SSH-access preamble section is built from: the user's saved SSH connections.</summary>
public sealed record SshFormatInputs(IReadOnlyList<SshConnection> Connections);
