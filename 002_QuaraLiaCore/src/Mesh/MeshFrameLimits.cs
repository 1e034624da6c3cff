using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Size limits of one mesh frame. A frame may be at most 5 MiB on the wire (HeadlessServer,
/// MeshRelayLink); a payload gets that less 64 KiB, left for the frame's own fields.
/// </summary>
public static class MeshFrameLimits
{
    public const long MaxPayloadBytes = 5 * 1024 * 1024 - 64 * 1024;

    /// <summary>UTF-8 byte count of the value as the transports serialize it.</summary>
    public static long MeasureSerializedBytes<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, JsonDefaults.CompactOptions).LongLength;
}
