/*
 * Groups three string lists, for actions, origins and hosts, into one record value.
 */
namespace QuaraLia.Services;

/// <summary>
/// Record equality compares these lists by reference, so two instances built from separate lists
/// with equal contents are not equal.
/// </summary>
public record AllowlistChangeRecord(
    List<string> Actions,
    List<string> Origins,
    List<string> Hosts);
