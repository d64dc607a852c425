/*
 * Returns the first ApplicationFrameWindow handle matching the package's display name, or
 * IntPtr.Zero when none is found.
 */
using System;
using System.Linq;
using static WinStore.Interop.WindowManagement.WindowManager;
using Windows.ApplicationModel;

namespace WinStore.DesktopExtension.Utils
{
    internal static class WindowHelper
    {
        public static IntPtr GetHwndOfMainWindow() => 
            FindWindows(Package.Current.DisplayName, false, "ApplicationFrameWindow").FirstOrDefault();
    }
}
