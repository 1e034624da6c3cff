/*
 * Review outcome values; None is 0, so default(ReviewVerdict) is None.
 */
namespace QuaraLia.Core.Models;

public enum ReviewVerdict
{
    None,
    Consensus,
    IssuesFound
}
