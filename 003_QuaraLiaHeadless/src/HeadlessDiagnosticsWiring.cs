using System;
using QuaraLia.Core;

namespace QuaraLia.Headless;

/// <summary>
/// Wires QuaraLia.Core's <see cref="CoreDiagnostics"/> email provider for the
/// headless host.
/// </summary>
internal static class HeadlessDiagnosticsWiring
{
    /// <summary>
    /// Installs <paramref name="emailProvider"/> as the diagnostics email provider;
    /// a throwing provider yields null.
    /// </summary>
    internal static void Wire(Func<string?> emailProvider)
    {
        ArgumentNullException.ThrowIfNull(emailProvider);
        // The wrapper turns any exception from the provider into null, so a faulty provider never
        // throws inside CoreDiagnostics.
        CoreDiagnostics.EmailProvider = () =>
        {
            try { return emailProvider(); }
            catch { return null; }
        };
    }
}
