namespace QuaraLia.Services;

/// <summary>
/// Routes a system message that carries a <c>DelegatedBadge</c> to the specific
/// surface the user needs to see it.
///
/// <para><b>Priority order</b> (highest wins):</para>
/// <list type="number">
///   <item>The owning sub-chat panel is open → the message lands in that panel
///         directly (via the supplied <paramref name="landInOwnerPanel"/> callback).</item>
///   <item>The owning panel is closed → the message is added to the global
///         chat (via <paramref name="addToGlobal"/>).</item>
/// </list>
///
/// <para>
/// The router is a pure static decision table — it does NOT mutate any
/// collections itself. The router only decides <i>who</i> the receiver should
/// be and defers to the caller-supplied callbacks to do the actual work. That
/// keeps the logic testable without a UI dispatcher.
/// </para>
/// </summary>
public static class DelegatedSubChatRouter
{
    /// <summary>
    /// Route the message according to the priority order above.
    /// </summary>
    /// <param name="ownerChatOpen">
    /// <c>true</c> → owning panel is currently open; the callback at
    /// <paramref name="landInOwnerPanel"/> is invoked.
    /// <c>false</c> → owning panel is gone; the fallback at
    /// <paramref name="addToGlobal"/> is invoked.
    /// </param>
    /// <param name="landInOwnerPanel">
    /// Invoked when <paramref name="ownerChatOpen"/> is <c>true</c>.
    /// </param>
    /// <param name="addToGlobal">
    /// Invoked when <paramref name="ownerChatOpen"/> is <c>false</c>.
    /// </param>
    public static void Route(bool ownerChatOpen, Action landInOwnerPanel, Action addToGlobal)
    {
        // Both callbacks are checked first, so a null throws even when the other branch would be
        // taken.
        ArgumentNullException.ThrowIfNull(landInOwnerPanel);
        ArgumentNullException.ThrowIfNull(addToGlobal);

        // Exactly one callback runs per call, never both.
        if (ownerChatOpen)
        {
            landInOwnerPanel();
            return; // Owning panel exclusive.
        }

        // Owning panel closed (or never opened). Surface the message globally.
        addToGlobal();
    }
}
