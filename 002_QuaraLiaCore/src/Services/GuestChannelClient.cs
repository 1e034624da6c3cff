namespace QuaraLia.Core.Services;

/// <summary>Ответ сервера по guest-ссылке (самовосстановление, ext. по ТЗ §2.7).</summary>
public sealed record GuestLinkActionResult(bool Ok, string Reason);

/// <summary>Ответ на запрос входящих гостя (docs/Guest-Channel-PROTOCOL.md §6/§8.1/§8.2).</summary>
/// <summary>StatusCode — HTTP-код ответа поверх POST‑команд gc1 (прод. 500 при проблеме с соло-чатом); null — не HTTP (локальная ошибка/отмена).</summary>
public sealed record GuestInboxResult(
    bool Ok,
    IReadOnlyList<GuestInboxItem> Items,
    string? Reason,
    int? StatusCode = null);

/// <summary>Ответ публикации в ленту гостя (§9.1).</summary>
public sealed record GuestFeedPostResult(bool Ok, int Seq, string? Reason, int? StatusCode = null);
