namespace QuaraLia.Core.Services;

/// <summary>What the delivery sink did with one consultation message.</summary>
public enum ConsultDeliveryOutcome { Delivered, SkippedAsDuplicate }
