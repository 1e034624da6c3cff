namespace QuaraLia.Core.Mesh;

/// <summary>
/// Thrown instead of sending a mesh command whose params exceed the mesh frame cap, so an oversized
/// body fails loudly with a real reason rather than being dropped un-parsed (which would look like a hang).
/// </summary>
public sealed class OversizedMeshFrameException : Exception
{
    public string Method { get; }
    public long MeasuredBytes { get; }
    public long CapBytes { get; }

    /// <summary>
    /// The method, the measured size and the cap are exposed separately so callers can report or
    /// react without parsing the message text.
    /// </summary>
    public OversizedMeshFrameException(string method, long measuredBytes, long capBytes)
        : base($"Mesh command '{method}' params are {measuredBytes} bytes on the wire, over the {capBytes}-byte " +
               "mesh frame cap; the frame was NOT sent (an oversized frame is dropped un-parsed and would hang the caller for its full timeout). " +
               "Send fewer or smaller inline payloads, or pass bulk data as an S3 reference.")
    {
        Method = method;
        MeasuredBytes = measuredBytes;
        CapBytes = capBytes;
    }
}
