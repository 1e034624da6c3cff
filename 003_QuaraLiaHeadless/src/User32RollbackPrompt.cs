using System.Runtime.InteropServices;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Headless;

/// <summary>
/// The startup guardian's rollback prompt on Windows: a topmost user32 message box that closes by
/// itself after the timeout, which then counts as no answer.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class User32RollbackPrompt : IRollbackPrompt
{
    private const string Caption = "QuaraLia";
    private const uint MB_OK = 0x0;
    private const uint MB_YESNO = 0x4;
    private const uint MB_ICONWARNING = 0x30;
    private const uint MB_SETFOREGROUND = 0x10000;
    private const uint MB_TOPMOST = 0x40000;
    private const int IDYES = 6;
    private const int IDNO = 7;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "MessageBoxTimeoutW")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern int MessageBoxTimeout(IntPtr hWnd, string text, string caption, uint type, ushort languageId, uint milliseconds);

    public RollbackPromptAnswer Confirm(string? message, TimeSpan timeout)
    {
        var answer = Show(message, MB_YESNO | MB_ICONWARNING, timeout);
        return answer switch
        {
            IDYES => RollbackPromptAnswer.Yes,
            IDNO => RollbackPromptAnswer.No,
            _ => RollbackPromptAnswer.NoAnswer,
        };
    }

    public void Notify(string? message, TimeSpan timeout) => Show(message, MB_OK | MB_ICONWARNING, timeout);

    private static int Show(string? message, uint type, TimeSpan timeout) =>
        MessageBoxTimeout(IntPtr.Zero, message ?? "", Caption, type | MB_SETFOREGROUND | MB_TOPMOST, 0,
            (uint)Math.Clamp(timeout.TotalMilliseconds, 0, uint.MaxValue));
}
