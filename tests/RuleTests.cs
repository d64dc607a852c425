/*
 * Tests the extension's rules through an `Extension` helper. `Run` returns an exit code and log,
 * `Serve` gives a host whose `Call` invokes a named method, and `Write` replaces a named data
 * source. Each test writes its inputs before the calls or runs that read them.
 */
using System;
using System.Linq;
using Xunit;

namespace WinStore.DesktopExtension.Tests
{
    /// <summary>
    /// The rules and error paths that the jobs rest on.
    /// </summary>
    public class RuleTests : IDisposable
    {
        private readonly Extension _extension = new();

        /// <summary>
        /// xUnit builds a new instance for each test, so each test has its own extension, released
        /// here afterwards.
        /// </summary>
        public void Dispose() => _extension.Dispose();

        [Fact]
        public void EndsWithZeroWhenNoStoreAppAnswers()
        {
            // With nothing written, a run with no arguments should exit with 0.
            Assert.Equal(0, _extension.Run().ExitCode);
        }

        [Fact]
        public void ProcessorCompatibilityFallsBackToTheMeasuredCache()
        {
            _extension.Serve(host =>
            {
                // Before any processor data is written, both a zero and a nonzero cache argument
                // pass.
                Assert.Equal(true, host.Call("CheckIfProcessorCompatibleAsync", new[] { "^AMD" }, 0));
                Assert.Equal(true, host.Call("CheckIfProcessorCompatibleAsync", new[] { "^AMD" }, 8192));
                // Where WMI reports no L3 cache, the cache measured on this machine decides.
                _extension.Write(@"wmi/root/cimv2/win32_processor", "Name=CPU\tL3CacheSize:uint32=0\n");
                // With WMI reporting 0 for L3, a need of 1 passes but 4000000 fails against the
                // measured size.
                Assert.Equal(true, host.Call("CheckIfProcessorCompatibleAsync", null, 1));
                Assert.Equal(false, host.Call("CheckIfProcessorCompatibleAsync", null, 4000000));
            });
        }

        [Fact]
        public void OnlyHardDisksAndUnknownMediaAreNotSSDs()
        {
            const string disks = @"wmi/root/microsoft/windows/storage/msft_physicaldisk";
            _extension.Serve(host =>
            {
                // The test name holds that media types 3 and 0 both count as not SSD.
                _extension.Write(disks, "DeviceId=0\tMediaType:uint16=3\n");
                Assert.Equal(false, host.Call("CanInstallOnSSDAsync"));
                _extension.Write(disks, "DeviceId=0\tMediaType:uint16=0\n");
                Assert.Equal(false, host.Call("CanInstallOnSSDAsync"));
                // An empty disk list allows the install.
                _extension.Write(disks, "");
                Assert.Equal(true, host.Call("CanInstallOnSSDAsync"));
            });
        }

        [Fact]
        public void DeepLinkLaunchesAtOnceForACompletedInstallElseOpensTheProductPage()
        {
            // The item is marked Completed, so the link launches at once and logs no restart.
            _extension.Write("AppInstallItems", "9P3395VX91NR\tCompleted\tfalse\n");
            var (exitCode, log) = _extension.Run("ms-windows-store-deskext://completeAndroidInstall?x=1&productId=9NBLGGH4R315");
            Assert.Equal(0, exitCode);
            Assert.Contains("WsaClient.exe /launch", log);
            Assert.DoesNotContain("Restarting", log);

            // With no install items, the same link opens the product page for its productId and
            // exits with 255.
            _extension.Write("AppInstallItems", "");
            (exitCode, log) = _extension.Run("ms-windows-store-deskext://completeAndroidInstall?x=1&productId=9NBLGGH4R315");
            Assert.Equal(255, exitCode);
            Assert.Contains("Launcher: opening ms-windows-store://pdp/?productid=9NBLGGH4R315", log);
            Assert.DoesNotContain("WsaClient.exe", log);
        }
    }
}
