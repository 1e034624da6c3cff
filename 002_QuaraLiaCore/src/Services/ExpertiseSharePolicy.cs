/*
 * Blocks sharing for any chat that has a saved digest; invalid or null ids do not block.
 */
namespace QuaraLia.Core.Services;

public static class ExpertiseSharePolicy
{
    public static bool BlocksShare(ExpertiseDigestService digests, string? chatId)
    {
        ArgumentNullException.ThrowIfNull(digests, "digests");
        return digests.Exists(chatId);
    }
}
