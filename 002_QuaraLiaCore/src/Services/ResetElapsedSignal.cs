/*
 * Immutable record carrying a success flag, an email, a UTC reset time and a limit window.
 */
using QuaraLia.Core.Abstractions;
using System;

namespace QuaraLia.Core.Services;

public sealed record ResetElapsedSignal(
    bool Success,
    string Email,
    DateTime ResetUtc,
    LimitState Window
);
