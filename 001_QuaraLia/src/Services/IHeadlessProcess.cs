namespace QuaraLia.Services;
/// <summary>
/// The narrow view of a spawned headless child that the OS
/// <see cref="JobObject"/> needs. Behind an interface so a test can inject
/// a fake and assert <c>Assign</c> was called — the Job is Windows-only
/// and can't be asserted on a Mac.
/// </summary>
internal interface IHeadlessProcess
{
    /// <summary>
    /// Null when no process id is known, so the Job has nothing to assign.
    /// </summary>
    int? ProcessId { get; }
    bool HasExited { get; }
    /// <summary>Returns true if the process exited within <paramref name="ms"/>.</summary>
    bool WaitForExit(int ms);
    void Kill(bool entireProcessTree);
}
