/*
 * Declares the asynchronous operations the desktop extension exposes as an app service, so callers
 * await window, process, virtualization, restart and store actions through one interface.
 */
using WinStore.AppServices;
using System.Threading.Tasks;

namespace WinStore.DesktopExtension
{
    [AppService("StoreDesktopExtension-AppService")]
    public interface IDesktopExtensionMethods
    {
        Task TestDesktopExtensionAsync();

        /// <summary>
        /// hwnd is typed long, so callers pass native window handles as 64-bit integers.
        /// </summary>
        Task MoveWindowTopMostAsync(long hwnd, bool isEnabled);
        Task<bool> MinimizeMainWindowAsync();
        /// <summary>
        /// Shares its parameter list with FindWindowsAsync on the next line, and both return a
        /// long.
        /// </summary>
        Task<long> FindWindowsAndAddRoundCornersAsync(string windowTitle, bool useContains, string className);
        Task<long> FindWindowsAsync(string windowTitle, bool useContains, string className);
        Task<int> LaunchWordFromExecutableAsync();
        Task<int> RunProcessElevatedAsync(string path, string arguments);
        Task ResetStoreAsync();
        Task<int> EnableVMPlatformAsync(bool useStoreDesktopAsProxy);
        Task<bool> IsVMPlatformEnabledAsync();
        Task<bool> IsVirtualizationEnabledAsync();
        Task RestartSystemAsync();
        Task SetAutoStartAsync(string amazonAppUri);
        Task<bool> IsRebootPendingAsync(bool uselocalMachineRegistry);
        /// <summary>
        /// Takes an array of regex strings and a minimum L3 cache size as an int.
        /// </summary>
        Task<bool> CheckIfProcessorCompatibleAsync(string[] unsupportedCPURegexStrings, int l3CacheMinSize);
        Task<bool> CanInstallOnSSDAsync();
        Task EnableWSAAnalyticsAsync(bool isEnabled);
        Task<bool> MoveStoreToBackgroundAsync();
    }
}
