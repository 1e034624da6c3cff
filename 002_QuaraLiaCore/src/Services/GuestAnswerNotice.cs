namespace QuaraLia.Core.Services;

/// <summary>Delivers a guest turn's answer to the owner's chat; the key makes a repeat a no-op.</summary>
public delegate void GuestAnswerNotice(GuestQuestion question, string answer, string idempotencyKey);
