namespace QuaraLia.Core.Services;

/// <summary>A dated one-off copy directory in the history root.</summary>
public sealed record OwnerOneOffDir(string FullPath, long Bytes, bool Deletable);
