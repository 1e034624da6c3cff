namespace QuaraLia.Core.Services;

/// <summary>Ответ сервера по guest-ссылке (самовосстановление).</summary>
public sealed record GuestLinkActionResult(bool Ok, string Reason);

/// <summary>Ответ на запрос входящих гостя.</summary>
/// <summary>StatusCode — HTTP-код ответа поверх POST‑команд gc1 (прод. 500 при проблеме с соло-чатом); null — не HTTP (локальная ошибка/отмена).</summary>
public sealed record GuestInboxResult(
    bool Ok,
    IReadOnlyList<GuestInboxItem> Items,
    string? Reason,
    int? StatusCode = null);

/// <summary>Ответ публикации в ленту гостя.</summary>
public sealed record GuestFeedPostResult(bool Ok, int Seq, string? Reason, int? StatusCode = null);
