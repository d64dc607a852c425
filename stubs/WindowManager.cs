// Stand-in for WinStore.Interop.WindowManagement on X11: hands on to xdotool, wmctrl and xprop; an X window id is the handle.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;

namespace WinStore.Interop.WindowManagement
{
    public static class WindowManager
    {
        /// <summary>
        /// X has no corner preference; this window property records it (2 rounded, 1 not).
        /// </summary>
        public const string CornerPreferenceProperty = "_DWM_WINDOW_CORNER_PREFERENCE";

        /// <summary>
        /// The top-level windows with that title (or containing it) and, when given, that WM_CLASS class.
        /// </summary>
        public static IEnumerable<IntPtr> FindWindows(string windowTitle, bool useContains, string className)
        {
            foreach (Match window in Regex.Matches(Run("wmctrl", "-l"), @"^0x([0-9a-f]+)\s+-?\d+\s+\S+ (.*)$", RegexOptions.Multiline))
            {
                var title = window.Groups[2].Value;
                var hwnd = new IntPtr(Convert.ToInt64(window.Groups[1].Value, 16));
                if ((useContains ? title.Contains(windowTitle) : title == windowTitle)
                    && (string.IsNullOrEmpty(className) || Run("xprop", $"-id {hwnd} WM_CLASS").TrimEnd().EndsWith($", \"{className}\"")))
                {
                    yield return hwnd;
                }
            }
        }

        public static IntPtr FindWindow(string windowTitle, bool useContains, string className) =>
            FindWindows(windowTitle, useContains, className).FirstOrDefault();

        public static void HideWindow(IntPtr hwnd) => Run(hwnd, "xdotool", "windowunmap {0}");

        public static void MinimizeWindow(IntPtr hwnd) => Run(hwnd, "xdotool", "windowminimize {0}");

        public static void SetWindowTopMostState(IntPtr hwnd, bool isTopMost) =>
            Run(hwnd, "wmctrl", "-i -r {0} -b " + (isTopMost ? "add" : "remove") + ",above");

        public static void SetWindowRoundedCornerPreference(IntPtr hwnd, bool isRounded) =>
            Run(hwnd, "xprop", $"-id {{0}} -f {CornerPreferenceProperty} 32c -set {CornerPreferenceProperty} {(isRounded ? 2 : 1)}");

        public static string GetWindowTitle(IntPtr hwnd) => hwnd == IntPtr.Zero ? null : Run("xdotool", $"getwindowname {hwnd}").TrimEnd('\n');

        /// <summary>
        /// Puts hwnd behind behindHwnd by raising behindHwnd above it.
        /// </summary>
        public static void MoveWindowToBackground(IntPtr hwnd, IntPtr behindHwnd) =>
            Run(hwnd == IntPtr.Zero ? hwnd : behindHwnd, "xdotool", "windowraise {0}");

        private static void Run(IntPtr hwnd, string program, string arguments)
        {
            // A handle of 0 does nothing; a window that is gone only makes the tool complain.
            if (hwnd != IntPtr.Zero)
            {
                Run(program, string.Format(arguments, hwnd));
            }
        }

        private static string Run(string program, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
