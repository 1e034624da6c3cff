namespace QuaraLia;

// Pure rendering of one machine's account report into the card's single
// account line. The mapping from the node's credentialState (plus the
// owning email for "available") to the line is pure and lives here so the
// card wiring stays a thin dispatcher.
public readonly record struct MachineAccountView(
    string AccountText,
    AccountState State,
    string? Reason);

/// <summary>
/// Every factory here starts the line with "Account: ". Only SignedIn puts caller text into the
/// line. CannotReport keeps the node's sentence in Reason instead, and Unreadable uses a fixed
/// Reason.
/// </summary>
public static class MachineAccountFormatter
{
    // Signed in, email resolved.
    public static MachineAccountView SignedIn(string email)
        => new("Account: " + email, AccountState.SignedIn, null);

    // Signed in but the email doesn't resolve — still worth showing.
    public static MachineAccountView SignedInNameUnknown()
        => new("Account: signed in (account name unknown)", AccountState.SignedInNameUnknown, null);

    public static MachineAccountView NotSignedIn()
        => new("Account: not signed in", AccountState.NotSignedIn, null);

    /// <summary>
    /// FromAnswer lands here for any credentialState other than exactly "available" or "absent",
    /// including a differently cased one, since the switch compares strings ordinally.
    /// </summary>
    public static MachineAccountView Unreadable()
        => new("Account: signed-in state can't be read", AccountState.Unreadable,
               "the node has credentials it cannot read");

    // The node is reachable but can't answer the question at all. `reason`
    // is the node's own sentence.
    public static MachineAccountView CannotReport(string reason)
        => new("Account: this build can't report its account", AccountState.CannotReport, reason);

    // Found the node, haven't asked it yet.
    public static MachineAccountView NotAsked()
        => new("Account: checking…", AccountState.NotAsked, null);

    // From the node's own words: credentialState "available"/"absent" plus an
    // optional emailHint. An unrecognised state is Unreadable, never guessed at.
    public static MachineAccountView FromAnswer(string credentialState, string? emailHint)
        => credentialState switch
        {
            "available" when !string.IsNullOrEmpty(emailHint)
                => SignedIn(emailHint!),
            "available" => SignedInNameUnknown(),
            "absent" => NotSignedIn(),
            _ => Unreadable(),
        };

    // Peer failure code → the card's reason.
    public static string MapError(string code) => code switch
    {
        "UNKNOWN_METHOD" or "METHOD_UNAVAILABLE" => "this node's build predates the account report",
        "MACHINE_OFFLINE" => "the node is offline",
        _ => "the node did not answer",
    };
}
