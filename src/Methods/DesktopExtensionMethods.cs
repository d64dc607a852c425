/*
 * Implements the app-service entry points of DesktopExtensionMethods that are not tied to the
 * subsystem setup. These include a no-op connection test, a Word launch, elevated process runs, a
 * Store reset and window operations. The window operations forward to WindowManager and
 * WindowHelper.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using WinStore.DesktopExtension.Utils;
using WinStore.AppServices;
using WinStore.Interop.WindowManagement;

namespace WinStore.DesktopExtension.Methods;

public sealed partial class DesktopExtensionMethods : AppServiceComponent, IDesktopExtensionMethods
{
    /// <summary>
    /// This message is invoked to validate successful connection from the client to the desktop extension
    /// </summary>
    public async Task TestDesktopExtensionAsync()
    {
    }

    public async Task<int> LaunchWordFromExecutableAsync()
    {
        Log.LogInformation("LaunchWordFromExecutableAsync method invoked");
        // Tries the native registry view first, then the WOW6432Node path, and returns 2 if
        // neither starts Word.
        int exitCode = LaunchWordFromInstallRoot(@"SOFTWARE\Microsoft\Office\16.0\Word\InstallRoot");
        if (exitCode != 0)
        {
            exitCode = LaunchWordFromInstallRoot(@"SOFTWARE\WOW6432Node\Microsoft\Office\16.0\Word\InstallRoot");
        }

        return exitCode;
    }

    public async Task<int> RunProcessElevatedAsync(string path, string arguments)
    {
        // The RunAs verb only succeeds if its target is placed in a place
        // where user has full control access automatically.
        string tempFilePath = Path.Combine(Path.GetTempPath(), Path.GetFileName(path));
        // The copy keeps the source file name and overwrites any earlier file there, so two calls
        // with the same file name share one temp path.
        File.Copy(path, tempFilePath, overwrite: true);

        Process? proc = null;
        try
        {
            proc = new()
            {
                StartInfo = new ProcessStartInfo(tempFilePath, arguments)
                {
                    UseShellExecute = true,
                    Verb = "runas"
                }
            };

            proc.Start();
            proc.WaitForExit();

            return proc.ExitCode;
        }
        finally
        {
            // The finally block runs even when Start throws, so the temp copy is deleted in that
            // case too.
            proc?.Dispose();
            if (File.Exists(tempFilePath))
            {
                File.Delete(tempFilePath);
            }
        }
    }

    public async Task ResetStoreAsync()
    {
        // Starts wsreset.exe from the system directory and returns without waiting for it.
        Process.Start(Path.Combine(Environment.SystemDirectory, @"wsreset.exe"));
    }

    public async Task MoveWindowTopMostAsync(long hwnd, bool isEnabled)
    {
        // The window handle arrives as a long and is converted back to an IntPtr.
        WindowManager.SetWindowTopMostState(new IntPtr(hwnd), isEnabled);
    }

    public async Task<bool> MinimizeMainWindowAsync()
    {
        var hwnd = WindowHelper.GetHwndOfMainWindow();
        if (hwnd != IntPtr.Zero)
        {
            WindowManager.MinimizeWindow(hwnd);
            return true;
        }

        return false;
    }

    public async Task<long> FindWindowsAndAddRoundCornersAsync(string windowTitle, bool useContains, string className)
    {
        var hwnd = WindowManager.FindWindow(windowTitle, useContains, className);
        if (hwnd == IntPtr.Zero)
        {
            // When no window matches, this throws the given HRESULT as an exception, so the method
            // returns 0 only after corners were applied.
            Marshal.ThrowExceptionForHR(unchecked((int)0x80090011));
        }
        WindowManager.SetWindowRoundedCornerPreference(hwnd, true);
        return 0L;
    }

    public async Task<long> FindWindowsAsync(string windowTitle, bool useContains, string className)
    {
        // Returns 0 when no window matches, since IntPtr.Zero converts to 0.
        return WindowManager.FindWindow(windowTitle, useContains, className).ToInt64();
    }
}
