/*
 * Composes the main chat's system prompt: the options' prompt unchanged when AppendSystemPrompt is
 * off, otherwise run through InstructionsService's system-instruction step and then its
 * mailbox-and-storage step.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

internal static partial class Program
{
    internal static string ComposeMainChatSystemPrompt(CliBackendOptions options)
    {
        if (!options.AppendSystemPrompt)
        {
            return options.SystemPrompt;
        }

        return InstructionsService.EnsureMailboxAndStorageInSystemPrompt(
            InstructionsService.EnsureSystemInstructionInSystemPrompt(options.SystemPrompt));
    }
}
