namespace QuaraLia.Core.Models;

/// <summary>Item count and bytes of one class of files in the chat store.</summary>
public sealed record StoreClassStat(int Count, long Bytes);
