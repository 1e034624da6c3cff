namespace QuaraLia.Core.Models;

/// <summary>What a secretary finding was turned into: nothing yet, a user todo, or a backlog proposal.</summary>
public enum SecretaryMaterializedKind { None, Todo, Backlog }
