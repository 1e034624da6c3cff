using System;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// A headless method gave nothing back within its time budget.
/// </summary>
public sealed class HeadlessTimeoutException(string method, TimeSpan timeout)
    : Exception($"Headless '{method}' did not respond within {timeout.TotalSeconds:0}s.")
{
    /// <summary>
    /// The message rounds the timeout to whole seconds, e.g. 2.6 s shows as "3s".
    /// </summary>
    public string Method { get; } = method;
    public TimeSpan Timeout { get; } = timeout;
}

/// <summary>
/// The headless connection was lost before the method could be delivered.
/// </summary>
public sealed class HeadlessConnectionLostException(string method)
    : Exception("Headless connection lost before '" + method + "' could be delivered.")
{
    public string Method { get; } = method;
}
