/*
 * Holds an account verification outcome together with an email string.
 */
using System.Windows;

namespace QuaraLia.Services;

public readonly record struct AccountVerifyResult(AccountVerifyOutcome Outcome, string Email);
