namespace QuaraLia.Core.Services;

/// <summary>
/// Pure decision seam for the listener <c>GET /api/secretary/cognit-mail-badge</c> route
/// -- testable without an in-process listener.
///
/// <para>
/// The route serves an address ONLY when the address resolver returned Ok with a
/// non-blank address. Every other state -- no result, a failed resolve, an empty address --
/// serves an EMPTY address, so the absence is a machine-checkable empty field, never a
/// prose label.
/// </para>
/// </summary>
public static class CognitMailBadge
{
    /// <summary>
    /// Decide the address the badge serves from the resolver result.
    /// </summary>
    public static (bool MailDispensed, string Address) Decide(MailAddressResult? result)
    {
        // Ok-and-empty folds into "unset" too: a resolver Ok with no address text is the
        // same machine-checkable absence.
        if (result is null || !result.Ok || string.IsNullOrWhiteSpace(result.Address))
        {
            // A whitespace-only address counts as absent, the same as a null result or a failed
            // resolve.
            return (false, string.Empty);
        }

        // The address is returned as the resolver gave it, untrimmed.
        return (true, result.Address);
    }
}
