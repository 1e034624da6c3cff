namespace QuaraLia.Core.Services;

/// <summary>A step a worker just started on a feature's phase: which feature and phase, and the step (role) it runs.</summary>
public sealed record TeamStepStarted(string FeatureId, string PhaseId, string Step);
