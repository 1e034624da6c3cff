namespace QuaraLia.Core.Models;

/// <summary>Kind of evidence a resource-leak finding rests on.</summary>
public enum ResourceLeakSignal
{
    OrphanedProcess,
    BuildWarning,
    ExcessiveDepth,
    RepeatedPathSegment,
    NonStandardBuildOutput,
    RuntimeAssemblyLockByProcess,
}
