using System;
using System.Runtime.InteropServices;
using System.Threading;
using QuaraLia.Core;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Tools;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace QuaraLia.Headless;

internal static partial class Program
{
    /// <summary>
    /// Win32 sentinel telling AttachConsole to attach to the parent process's console rather than
    /// to a specific process id.
    /// </summary>
    private const uint ATTACH_PARENT_PROCESS = 0xFFFFFFFF;
    private static readonly string[] Capabilities =
    [
        "chat",
        "team",
        "subchat",
        "browser",
        "explorer",
        "notepad",
        "kb",
        "settings",
        "usage",
        "deploy",
        "state",
        "mail",
        "storage",
    ];

    [DllImport("kernel32.dll", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool AttachConsole(uint dwProcessId);

    /// <summary>
    /// Owns the poll timer and the updater together so one Dispose stops both. The timer is
    /// disposed first so no further ticks are scheduled against an updater that is being released.
    /// </summary>
    private sealed class MacNodeAutoUpdatePoller : IDisposable
    {
        private readonly System.Threading.Timer _pollTimer;
        private readonly MacNodeIdleGatedUpdater _updater;

        public MacNodeAutoUpdatePoller(System.Threading.Timer pollTimer, MacNodeIdleGatedUpdater updater)
        {
            _pollTimer = pollTimer;
            _updater = updater;
        }

        public void Dispose()
        {
            _pollTimer.Dispose();
            _updater.Dispose();
        }
    }
}
