using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;

namespace WinStore.DesktopExtension.Tests
{
    /// <summary>
    /// One test a job of JOBS.md, each through the built extension as its user starts it.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// Job22 passes the deep link whole as one argument and expects it to reappear unchanged
        /// after the WsaClient.exe launch arguments.
        /// </summary>
        private const string DeepLink = "ms-windows-store-deskext://completeAndroidInstall?x=1&productId=9NBLGGH4R315";

        /// <summary>
        /// xUnit makes a new instance of the class for each test, so every test gets a fresh
        /// temporary data folder, and Dispose deletes it.
        /// </summary>
        private readonly Extension _extension = new();

        public void Dispose() => _extension.Dispose();

        [Fact]
        public void Job01And02_ServesTheStoreAppUntilItClosesTheConnection()
        {
            // A method whose Task carries no result comes back as null. Exit code 0 after Serve
            // closes the pipe shows that the extension stops serving when the connection ends.
            var (exitCode, _) = _extension.Serve(host => Assert.Null(host.Call("TestDesktopExtensionAsync")));
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void Job03_SetsAndClearsTopMost()
        {
            using var window = new Window("Store");
            _extension.Serve(host =>
            {
                host.Call("MoveWindowTopMostAsync", window.Id, true);
                // wmctrl's "above" state is the EWMH _NET_WM_STATE_ABOVE atom, so the atom is
                // present after the first call and absent after the second.
                Assert.Contains("_NET_WM_STATE_ABOVE", window.Properties("_NET_WM_STATE"));
                host.Call("MoveWindowTopMostAsync", window.Id, false);
                Assert.DoesNotContain("_NET_WM_STATE_ABOVE", window.Properties("_NET_WM_STATE"));
            });
        }

        [Fact]
        public void Job04_MinimizesTheMainWindowWhenThereIsOne()
        {
            _extension.Serve(host =>
            {
                // The window is only created after this call, so the first call must run with no
                // matching window and return false.
                Assert.Equal(false, host.Call("MinimizeMainWindowAsync"));
                using var window = new Window("Store");
                Assert.Equal(true, host.Call("MinimizeMainWindowAsync"));
                // WM_STATE reads Iconic once the window is minimized.
                Assert.Contains("Iconic", window.Properties("WM_STATE"));
            });
        }

        [Fact]
        public void Job05_AsksForRoundCornersOrThrows()
        {
            using var window = new Window("Store");
            _extension.Serve(host =>
            {
                // A long 0 is the result expected on success, and 2 is the value that
                // WindowManager writes for rounded corners.
                Assert.Equal(0L, host.Call("FindWindowsAndAddRoundCornersAsync", "Store", false, "ApplicationFrameWindow"));
                Assert.Contains("= 2", window.Properties("_DWM_WINDOW_CORNER_PREFERENCE"));
                // The exception thrown for a missing window travels back as the reply, so Call
                // returns it instead of throwing, and its HResult must survive the trip.
                var error = Assert.IsType<COMException>(host.Call("FindWindowsAndAddRoundCornersAsync", "No such window", false, null));
                Assert.Equal(unchecked((int)0x80090011), error.HResult);
            });
        }

        [Fact]
        public void Job06_FindsAWindowByTitle()
        {
            using var window = new Window("Find me 42");
            _extension.Serve(host =>
            {
                // An exact search and a contains search both find the window, but the same
                // fragment with exact matching finds none and gives 0.
                Assert.Equal(window.Id, host.Call("FindWindowsAsync", "Find me 42", false, "ApplicationFrameWindow"));
                Assert.Equal(window.Id, host.Call("FindWindowsAsync", "me 4", true, null));
                Assert.Equal(0L, host.Call("FindWindowsAsync", "me 4", false, null));
            });
        }

        [Fact]
        public void Job07_LaunchesWordFromItsInstallRoot()
        {
            const string installRoot = @"SOFTWARE\Microsoft\Office\16.0\Word\InstallRoot";
            // Picks the PATH directory that holds a WINWORD.exe and records it as Word's install
            // root under HKLM.
            var stubs = Environment.GetEnvironmentVariable("PATH").Split(':').First(d => File.Exists(Path.Combine(d, "WINWORD.exe")));
            using (var key = Registry.LocalMachine.CreateSubKey(installRoot))
            {
                key.SetValue("Path", stubs);
            }

            // Standard error of the extension and its children is captured, which is where the
            // started line is expected.
            var (_, log) = _extension.Serve(host => Assert.Equal(0, host.Call("LaunchWordFromExecutableAsync")));
            Assert.Contains("WINWORD.exe started", log);
            Registry.LocalMachine.DeleteSubKeyTree(installRoot);
            // The key is gone now, so the call is expected to return 2. Call starts the extension
            // afresh for this second connection.
            Assert.Equal(2, _extension.Call("LaunchWordFromExecutableAsync"));
        }

        [Fact]
        public void Job08_RunsAProgramFromATempCopyAndReturnsItsExitCode()
        {
            // The program lives in the test's data folder. Afterwards no file of that name may be
            // left in the system temp folder.
            var program = Path.Combine(_extension.Data, "exits-with-7.sh");
            File.WriteAllText(program, "#!/bin/sh\nexit 7\n");
            Extension.Tool("chmod", $"+x {program}");
            Assert.Equal(7, _extension.Call("RunProcessElevatedAsync", program, ""));
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "exits-with-7.sh")));
        }

        [Fact]
        public void Job09_ResetsTheStoreCache()
        {
            var (_, log) = _extension.Serve(host => host.Call("ResetStoreAsync"));
            Assert.Contains("wsreset.exe: store cache reset", log);
        }

        [Fact]
        public void Job10And11_EnablesTheVMPlatform()
        {
            _extension.Serve(host =>
            {
                // The order matters: the platform must start disabled, the enable call must return
                // 0, and a later query in the same connection must see it enabled.
                Assert.Equal(false, host.Call("IsVMPlatformEnabledAsync"));
                Assert.Equal(0, host.Call("EnableVMPlatformAsync", false));
                Assert.Equal(true, host.Call("IsVMPlatformEnabledAsync"));
            });
        }

        [Fact]
        public void Job12_TellsWhetherVirtualizationIsEnabled()
        {
            // The line follows the repository's Name[:cimtype]=value format, so the value parses
            // as a bool. The expected result is true only for ARM processes, so elsewhere this
            // false must come through.
            _extension.Write(@"wmi/root/cimv2/win32_processor", "Name=CPU\tVirtualizationFirmwareEnabled:boolean=false\n");
            var arm = RuntimeInformation.ProcessArchitecture is Architecture.Arm or Architecture.Arm64;
            Assert.Equal(arm, _extension.Call("IsVirtualizationEnabledAsync"));
        }

        [Fact]
        public void Job13_RestartsTheSystemThroughShutdown()
        {
            var (_, log) = _extension.Serve(host => host.Call("RestartSystemAsync"));
            Assert.Contains("shutdown /r /t 0", log);
        }

        [Fact]
        public void Job14_StartsTheAppStoreAtNextLogon()
        {
            const string runOnce = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
            Registry.CurrentUser.CreateSubKey(runOnce).Dispose();
            // The expected value is explorer, a space and a quote followed by the argument, whose
            // own trailing quote closes it.
            _extension.Call("SetAutoStartAsync", "wsa://com.amazon.venezia\"");
            Assert.Equal("explorer \"wsa://com.amazon.venezia\"", Extension.TakeRegistryValue(runOnce, "Microsoft Store startup"));
        }

        [Fact]
        public void Job15_TellsWhetherARebootIsPending()
        {
            const string pendingReboot = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Store\AndroidPendingReboot";
            Registry.CurrentUser.CreateSubKey(pendingReboot).Dispose();
            _extension.Serve(host =>
            {
                // Both calls run while the key exists: false as the argument reports a pending
                // reboot, true does not.
                Assert.Equal(true, host.Call("IsRebootPendingAsync", false));
                Assert.Equal(false, host.Call("IsRebootPendingAsync", true));
            });
            Registry.CurrentUser.DeleteSubKey(pendingReboot);
        }

        [Fact]
        public void Job16_BlocksAProcessorThatAnyRegexMatches()
        {
            Assert.Equal(false, _extension.Call("CheckIfProcessorCompatibleAsync", new[] { "^AMD", "i7-8650U" }, 0));
        }

        [Fact]
        public void Job17_InstallsOnAnSSD()
        {
            Assert.Equal(true, _extension.Call("CanInstallOnSSDAsync"));
        }

        [Fact]
        public void Job18_TurnsWSAAnalyticsOnAndOff()
        {
            _extension.Serve(host =>
            {
                host.Call("EnableWSAAnalyticsAsync", true);
                // TakeRegistryValue also removes the value, so the second check cannot pass on
                // what the first call wrote.
                Assert.Equal(1, Extension.TakeRegistryValue(@"SOFTWARE\Microsoft\WSA", "OptionalDiagnosticDataEnabled"));
                host.Call("EnableWSAAnalyticsAsync", false);
                Assert.Equal(0, Extension.TakeRegistryValue(@"SOFTWARE\Microsoft\WSA", "OptionalDiagnosticDataEnabled"));
            });
        }

        [Fact]
        public void Job19_CannotMoveTheStoreBehindAnAppStoreWindowUnderMono()
        {
            Assert.Equal(false, _extension.Call("MoveStoreToBackgroundAsync"));
        }

        [Fact]
        public void Job20_DismSwitchExitsWithDismsExitCode()
        {
            // The switch makes the process exit with the job's code. The change shows in the
            // per-test WMI file, where the feature's install state becomes uint32 1.
            Assert.Equal(0, _extension.Run("/dismEnableVMP").ExitCode);
            Assert.Contains("InstallState:uint32=1", File.ReadAllText(Path.Combine(_extension.Data, "wmi/root/cimv2/win32_optionalfeature")));
        }

        [Fact]
        public void Job21_PrepareMiniPDPHidesTheMainWindow()
        {
            using var window = new Window("Store");
            Assert.Equal(0, _extension.Run("/prepareMiniPDP").ExitCode);
            Assert.Contains("IsUnMapped", Extension.Tool("xwininfo", $"-id {window.Id}"));
        }

        [Fact]
        public void Job22_DeepLinkRestartsAPendingInstallAndLaunchesTheAppStore()
        {
            // Replaces the install queue with one pending, unstaged item.
            _extension.Write("AppInstallItems", "9P3395VX91NR\tPending\tfalse\n");
            var (exitCode, log) = _extension.Run(DeepLink);
            Assert.Equal(0, exitCode);
            Assert.Contains("Restarting app install item", log);
            // The launch line must carry the full deep link after the app store URI.
            Assert.Contains("WsaClient.exe /launch wsa://com.amazon.venezia " + DeepLink, log);
        }
    }
}
