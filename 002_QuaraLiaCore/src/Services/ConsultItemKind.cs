namespace QuaraLia.Core.Services;

/// <summary>The kind of secretary item a consultation asks about.</summary>
public enum ConsultItemKind { Proposal, Todo }
