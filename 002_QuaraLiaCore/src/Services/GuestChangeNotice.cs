namespace QuaraLia.Core.Services;

/// <summary>
/// Delivers to the owner's chat the files a guest turn changed since its snapshot; the key makes
/// a repeat a no-op.
/// </summary>
public delegate void GuestChangeNotice(GuestQuestion question, IReadOnlyList<string> changedFiles, GuestSnapshot snapshot, string idempotencyKey);
