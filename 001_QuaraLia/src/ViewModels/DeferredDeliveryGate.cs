/*
 * A chat counts as busy without a session, while processing, or in CTA Processing or Reviewing.
 */
namespace QuaraLia.ViewModels;

internal static class DeferredDeliveryGate
{
    internal static bool IsChatBusy(
        bool sessionExists, bool isProcessing, CtaState cta)
        => !sessionExists || isProcessing
            || cta is CtaState.Processing or CtaState.Reviewing;
}
