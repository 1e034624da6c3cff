namespace QuaraLia.Core.Services;

/// <summary>Which startup-death signature fired (see <see cref="StartupFailureDetector"/>).</summary>
public enum StartupFailureTrigger
{
    None,
    /// <summary>The record of the installed version says "failed" and startup never completed.</summary>
    A,
    /// <summary>The record is stuck in "starting" and its process is gone.</summary>
    B,
    /// <summary>No record of the installed version long after it was first seen.</summary>
    C,
}
