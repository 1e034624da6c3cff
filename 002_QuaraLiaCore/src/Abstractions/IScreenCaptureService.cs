/*
 * Defines a desktop automation contract that captures the screen, a region or a window as a string
 * result and enumerates windows. It also inspects and searches the UI element tree, drives mouse
 * and keyboard, reads and writes the clipboard, and runs OCR on a region or the whole screen.
 * Element searches share optional name, automation id, control type, class name and window handle
 * filters, plus depth limits.
 */
using System;
using System.Threading.Tasks;

namespace QuaraLia.Core.Abstractions;

public interface IScreenCaptureService
{
    /// <summary>
    /// The virtual screen spans all monitors, so on Windows its X and Y can be negative.
    /// </summary>
    int GetVirtualScreenX();
    int GetVirtualScreenY();
    int GetVirtualScreenWidth();
    int GetVirtualScreenHeight();
    string CaptureScreen(int? x = null, int? y = null, int? width = null, int? height = null);
    string CaptureWindow(IntPtr hwnd);
    string CaptureWindowByTitle(string titleSubstring);
    System.Collections.Generic.List<WindowInfo> ListWindows();
    /// <summary>
    /// maxDepth defaults to 3 here, but to 8 for the element searches below.
    /// </summary>
    ElementInfo GetElementTree(IntPtr? hwnd = null, int? x = null, int? y = null, int maxDepth = 3);
    ElementInfo ReadElementAt(int x, int y);
    System.Collections.Generic.List<FoundElement> FindElements(string? name = null, string? automationId = null, string? controlType = null, string? className = null, IntPtr? hwnd = null, int maxResults = 10, int maxDepth = 8);
    (FoundElement Element, int X, int Y) FindAndClick(string? name = null, string? automationId = null, string? controlType = null, string? className = null, IntPtr? hwnd = null, string button = "left", int maxDepth = 8);
    /// <summary>
    /// With the defaults, a 10000 ms timeout and a 500 ms poll interval allow about 20 polls.
    /// </summary>
    Task<FoundElement> WaitForElement(string? name = null, string? automationId = null, string? controlType = null, string? className = null, IntPtr? hwnd = null, int timeoutMs = 10000, int pollIntervalMs = 500, int maxDepth = 8, System.Threading.CancellationToken cancellationToken = default);
    void Click(int x, int y, string button = "left");
    void DoubleClick(int x, int y);
    void MoveTo(int x, int y);
    void Scroll(int x, int y, int delta);
    void TypeText(string text);
    void SendKeys(string keys);
    (int X, int Y) GetCursorPosition();
    (int Width, int Height) GetScreenSize();
    (double X, double Y) GetDpiScale();
    string GetClipboardText();
    object GetClipboardInfo();
    string[] GetClipboardFiles();
    string? GetClipboardImage();
    void SetClipboardText(string text);
    void SetClipboardFiles(string[] paths);
    Task<object> OcrRegion(int x, int y, int width, int height, string? language = null);
    Task<object> OcrScreen(string? language = null);
    string[] GetOcrLanguages();
}
