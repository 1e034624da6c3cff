namespace QuaraLia.Core.Models;

/// <summary>How the secretary closed a finding: not closed yet, done, not achievable, or never a real item.</summary>
public enum SecretaryClosureOutcome { None, Done, NotAchievable, FalsePositive }
