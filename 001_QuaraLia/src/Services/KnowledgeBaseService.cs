namespace QuaraLia.Services;

/// <summary>
/// The project knowledge base that the tab host hands to every tab (TabHostViewModel.KnowledgeBase).
/// No compiled caller reads anything from it yet; the relay's kb.list / kb.get handlers, which
/// read its entries, are part of the relay client that is not in the build.
/// </summary>
public class KnowledgeBaseService
{
}
