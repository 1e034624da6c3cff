namespace QuaraLia.Core.Mesh;

/// <summary>Used/total memory reading, in bytes.</summary>
public readonly record struct MemReading(long TotalBytes, long UsedBytes);

/// <summary>Free/total bytes for the node's own resolvable state-root volume.</summary>
public readonly record struct DiskReading(long FreeBytes, long TotalBytes);
