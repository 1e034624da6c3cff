namespace QuaraLia.Core.Services;

/// <summary>A monolithic chat file large enough to be converted to the segmented form.</summary>
public sealed record MonolithCandidate(string Id, long JsonBytes);
