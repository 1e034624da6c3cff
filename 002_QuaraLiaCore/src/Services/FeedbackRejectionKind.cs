namespace QuaraLia.Core.Services;

/// <summary>Why the feedback sanitizer refused a payload (None: accepted).</summary>
public enum FeedbackRejectionKind { None, EmptyPayload, FieldTooLong, PossibleSecret }
