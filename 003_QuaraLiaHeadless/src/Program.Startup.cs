using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using QuaraLia.Core;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Audit;
using QuaraLia.Core.Services.VectorMemory;
using QuaraLia.Core.Services.Video;
using QuaraLia.Core.Services.Video.Ploticus;
using QuaraLia.Core.Services.Voice;
using QuaraLia.Core.Services.Wiki;
using QuaraLia.Headless.Services;
using QuaraLia.Services;

namespace QuaraLia.Headless;

internal static partial class Program
{
    /// <summary>
    /// When AppendSystemPrompt is false, the configured prompt is returned verbatim. Otherwise the
    /// system instruction is ensured first, and the mailbox and storage sections are ensured on
    /// that result.
    /// </summary>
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
