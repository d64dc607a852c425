/*
 * Exposes the Windows checks and actions behind the Store's subsystem setup through the shared
 * DesktopExtensionMethods class, using registry keys, WMI queries and child processes. The
 * compatibility checks test the CPU, virtualization support and the default package disk, and the
 * CPU and disk checks record each outcome through the static Asimov logger. Enabling the Virtual
 * Machine Platform runs dism.exe, either directly or through an elevated copy of the current
 * executable. When dism asks for a reboot, a marker key is written for IsRebootPendingAsync and a
 * RunOnce command removes it at next logon. Other methods locate the WsaClient window, start that
 * client and set auto-start and analytics registry values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Management.Deployment;

using Microsoft.Win32;
using WinStore.Services.Instrumentation;
using WinStore.DesktopExtension.Utils;
using WinStore.Interop.SystemInformation;
using WinStore.Interop.WindowManagement;

namespace WinStore.DesktopExtension.Methods;

public sealed partial class DesktopExtensionMethods
{
    /// <summary>
    /// One shared logger for the whole class; each compatibility outcome is reported as an
    /// AndroidCompatibilityConditions value cast to int, a pass or fail flag, and an HRESULT (0
    /// when no exception occurred).
    /// </summary>
    private static StoreAsimovLogger Asimov { get; } = new();

    /// <summary>
    /// Returns 0 when WINWORD.exe under the key's "Path" value was started. It returns 2 when the
    /// HKLM key is missing, "Path" is absent, or Start returns false. Because "Path" is joined with
    /// a backslash, a value that already ends in one yields a doubled separator.
    /// </summary>
    internal static int LaunchWordFromInstallRoot(string regKey)
    {
        using (var regkey = Registry.LocalMachine.OpenSubKey(regKey))
        {
            if (regkey != null)
            {
                var loc = (string)regkey.GetValue("Path");

                if (loc != null)
                {
                    Process proc = new Process();
                    proc.StartInfo.FileName = loc + "\\WINWORD.exe";
                    return proc.Start() ? 0 : 2;
                }
            }
            return 2;
        }
    }

    /// <summary>
    /// With the proxy flag, the current executable is relaunched elevated with "/skipSingleton
    /// /dismEnableVMP", and the child's exit code is returned as the result. Otherwise dism runs in
    /// this process with self-elevation. Both paths block the calling thread until the child
    /// process exits.
    /// </summary>
    public async Task<int> EnableVMPlatformAsync(bool useStoreDesktopAsProxy)
    {
        if (useStoreDesktopAsProxy)
        {
            string fileLocation = Process.GetCurrentProcess().MainModule.FileName;
            Process p = new()
            {
                StartInfo =
                {
                    Verb = "runas",
                    Arguments = "/skipSingleton /dismEnableVMP",
                    FileName = fileLocation,
                    CreateNoWindow = true
                }
            };

            p.Start();
            p.WaitForExit();

            return p.ExitCode;
        }
        else
        {
            // Passing true makes the dism marker keys land under HKCU rather than HKLM.
            return DismEnableVMPStatic(mustSelfElevate: true);
        }  
    }

    /// <summary>
    /// Runs dism quietly without restarting and returns its raw exit code. The mustSelfElevate flag
    /// both adds the runas verb and chooses the hive for the reboot marker: HKCU when true, HKLM
    /// when false.
    /// </summary>
    public static int DismEnableVMPStatic(bool mustSelfElevate)
    {
        using Process p = new();
        p.StartInfo.Arguments = "/Online /Enable-Feature /FeatureName:VirtualMachinePlatform /Quiet /NoRestart";
        p.StartInfo.FileName = "dism.exe";
        p.StartInfo.CreateNoWindow = true;
        p.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
        if (mustSelfElevate)
        {
            p.StartInfo.Verb = "runas";
        }

        p.Start();
        p.WaitForExit();

        // Get the exit code
        var exitCode = p.ExitCode;

        Log.LogInformation($"Dism.exe exited with exit code: {exitCode}");
        // The code treats 3010 as a pending reboot. It creates the AndroidPendingReboot marker and
        // a RunOnce command that deletes it at next logon, so the marker exists only until the
        // machine restarts.
        if (exitCode == 3010)
        {
            // Self healing for reboot pending scenario
            RegistryKey? registryKeyRunOnce;
            RegistryKey? registryKeyStore;
            // This must be the same hive that IsRebootPendingAsync later reads; its
            // uselocalMachineRegistry argument should be the opposite of mustSelfElevate here.
            var hive = mustSelfElevate ? Registry.CurrentUser : Registry.LocalMachine;

            using (registryKeyStore = hive.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Store", writable: true))
            {
                using (registryKeyRunOnce = hive.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce", writable: true))
                {
                    if (registryKeyStore is not null)
                    {
                        // The marker is a subkey, not a value, because IsRebootPendingAsync only
                        // checks whether that subkey can be opened.
                        registryKeyStore.CreateSubKey("AndroidPendingReboot");
                        Log.LogInformation(@"Created regkey for ""AndroidPendingReboot"" under RunOnce");
                    }

                    if (registryKeyRunOnce is not null)
                    {
                        var hiveString = mustSelfElevate ? @"HKEY_CURRENT_USER" : @"HKEY_LOCAL_MACHINE";
                        // For example, with mustSelfElevate true this builds "reg delete
                        // HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Store\AndroidPendingReboot
                        // /f". The /f switch suppresses the confirmation prompt.
                        var command = $@"reg delete {hiveString}\Software\Microsoft\Windows\CurrentVersion\Store\AndroidPendingReboot /f";
                        registryKeyRunOnce.SetValue($@"RemoveStoreAndroidKey", command);
                        Log.LogInformation(@"Created regkey for ""RemoveStoreAndroidKey"" under RunOnce");
                    }
                }
            }
        }

        return exitCode;
    }

    /// <summary>
    /// True only while the AndroidPendingReboot subkey exists in the chosen hive. Any registry
    /// error is swallowed and reported as false.
    /// </summary>
    public Task<bool> IsRebootPendingAsync(bool uselocalMachineRegistry)
    {
        try
        {
            // OpenSubKey returns null for a missing key, so a missing key is not an exception
            // here.
            using var regkey = (uselocalMachineRegistry ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Store\\AndroidPendingReboot");
            bool checkResult = (regkey is not null);
            Log.LogInformation($@"AndroidPendingReboot: {checkResult}");
            return Task.FromResult(checkResult);
        }
        catch
        {
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Returns false both when the feature is absent, so the enumerator is empty, and when
    /// InstallState is not a boxed uint. The method runs synchronously despite its async signature.
    /// </summary>
    public async Task<bool> IsVMPlatformEnabledAsync()
    {
        // check if Virtual Machine Platform is enabled
        ManagementScope scope = new ManagementScope("\\\\.\\ROOT\\cimv2");
        ObjectQuery query = new ObjectQuery("SELECT * FROM Win32_OptionalFeature Where Name=\"VirtualMachinePlatform\"");
        ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, query);
        bool result = false;
        using (var wmisearcher = searcher.Get().GetEnumerator())
        {
            // when enumerator was not able to move to next this means that feature does not exist on target machine
            if (wmisearcher.MoveNext())
            {
                // check the install status of the feature by converting it to UInt32
                object item = wmisearcher.Current.GetPropertyValue("InstallState");

                if (item is uint)
                {
                    uint installState = (uint)item;

                    // 1 indicates the feature is enabled.
                    result = installState == 1;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// RunOnce values run at the next logon of this user and are then removed by Windows, so the
    /// link opens only once.
    /// </summary>
    public async Task SetAutoStartAsync(string amazonUri)
    {
        // Embedded quotes are stripped before the URI is wrapped in quotes, keeping it a single
        // argument to explorer. A null URI still produces explorer "".
        string launchCommandForAmazon = "explorer " + "\"" + amazonUri?.Replace("\"", string.Empty) + "\"";
        using (var regkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\RunOnce", writable: true))
        {
            if (regkey is not null)
            {
                regkey.SetValue("Microsoft Store startup", launchCommandForAmazon);
                Log.LogInformation(@"Successfully created regkey for ""Microsoft Store startup"" under RunOnce");
            }
        }
    }

    /// <summary>
    /// This restarts the machine immediately (/t 0), with no delay or prompt from this code.
    /// </summary>
    public async Task RestartSystemAsync()
    {
        Process.Start("shutdown", "/r /t 0");
    }

    /// <summary>
    /// IsVirtualizationEnabled
    /// If either a hypervisor is present or virtualization is enabled in firmware, at least one of the below
    /// values will be true. Since we only need one is to be true to enable subitems (in the case they aren't enabled)
    /// we just return a boolean OR operation on the two states.
    /// </summary>
    /// <returns>Whether Virtualization is Enabled Or Not for User Machine</returns>
    public async Task<bool> IsVirtualizationEnabledAsync()
    {
        try
        {
            // ProcessArchitecture is the architecture of the running process, so an x64 process
            // emulated on an ARM machine takes the WMI path below.
            var processorArchitecture = RuntimeInformation.ProcessArchitecture;
            if (processorArchitecture == Architecture.Arm || processorArchitecture == Architecture.Arm64)
            {
                //   N.B.:  There is no VBS / Hyper-V query for Standard ARM Hypervisor and it's not possible to query for
                //  VBS without Administrator permissions.
                //  Rather than fail this platform's hardware check, we simply assume it to be true.
                //  The location of the virtualization feature check for ARM architecture managed device is at
                // "System Information > System Summary > Hyper-V Requirements > Virtualization Enabled in Firmware".
                // The machine doesn't need to expose the virtualization support to be qualified, we just then need to make sure
                // that virtualization is enabled in the BIOS or in UEFI settings.

                Log.LogInformation("Arm device detected, returning true for IsVirtualizationEnabled");
                return true;
            }

            // Any WMI failure while reading HypervisorPresent leaves this false, so the firmware
            // flag alone then decides the result.
            bool isHypervisorPresent = false;
            try
            {
                var machineSystemReference =
                    $"ROOT\\CIMV2:Win32_ComputerSystem.Name='{Environment.MachineName}'";
                var computerSystem = new ManagementObject(machineSystemReference);
                var hypervisorPresent = computerSystem.GetPropertyValue("HypervisorPresent") as bool?;
                isHypervisorPresent = (hypervisorPresent ?? false);
            }
            catch (Exception)
            {
                // TPM Check applies to WIN11 OS, Virtualization check is only for WIN10 OS and below, it is possible that there may not be any exception raised
                //  when doing these WMI Queries
            }

            bool isVirtualizationFirmwareEnabled = false;
            var managementClass = new ManagementClass(@"ROOT\CIMV2:Win32_Processor");
            var processorPropertyValue = managementClass.GetInstances();
            // Only the first Win32_Processor instance is read, so on a multi-socket machine the
            // other processors are not consulted.
            var processorPropertyValueObject = GetFirstItem(processorPropertyValue);

            if (processorPropertyValueObject is null)
            {
                // A missing processor instance is the one case that surfaces as an exception
                // rather than false.
                throw new EntryPointNotFoundException();
            }

            var virtualizationFirmwareEnabled = processorPropertyValueObject.GetPropertyValue("VirtualizationFirmwareEnabled") as bool?;
            isVirtualizationFirmwareEnabled = (virtualizationFirmwareEnabled ?? false);
            Log.LogInformation($"Virtualization check complete. " +
                $"isHypervisorPresent: {isHypervisorPresent}. " + 
                $"isVirtualizationFirmwareEnabled: {isVirtualizationFirmwareEnabled}");
            // For example, a machine already running a hypervisor often reports firmware
            // virtualization as false. It still passes, because HypervisorPresent is true.
            return (isHypervisorPresent || isVirtualizationFirmwareEnabled);
        }
        catch (Exception)
        {
            throw;
        }
    }

    // Gets the amazon store as a new process and launches it
    public static bool LaunchAmazonStoreAppStatic(string amazonUri)
    {
        // The Process object is not disposed, and the result only says whether WsaClient.exe
        // started. A non-empty amazonUri is appended after the launch target, separated by one
        // space.
        Process p = new();
        if (!string.IsNullOrEmpty(amazonUri))
        {
            p.StartInfo.Arguments = "/launch wsa://com.amazon.venezia " + amazonUri;
        }
        else
        {
            p.StartInfo.Arguments = "/launch wsa://com.amazon.venezia";
        }
        p.StartInfo.FileName = "WsaClient.exe";
        return p.Start();
    }

    /// <summary>
    /// Checks run in a fixed order: the CPU name blocklist first, then the L3 cache size. The
    /// minimum size is first compared with the CIM value, then with a custom query. Each return
    /// records a metric, and any exception is logged, recorded as CpuException and rethrown.
    /// </summary>
    public async Task<bool> CheckIfProcessorCompatibleAsync(string[] unsupportedCPURegexStrings, int l3CacheMinSize)
    {
        Log.LogInformation("CheckIfProcessorCompatibleAsync method invoked");

        try
        {
            var managementClass = new ManagementClass(@"ROOT\CIMV2:Win32_Processor");

            var processorInfoObject = GetFirstItem(managementClass.GetInstances());

            if (processorInfoObject is null)
            {
                var processorInfoEx = new EntryPointNotFoundException();
                Asimov.AndroidCompatibilityMetrics((int)AndroidCompatibilityConditions.CpuSupported, false, processorInfoEx.HResult);
                throw processorInfoEx;
            }

            string? cpuName = (processorInfoObject.GetPropertyValue("Name") as string);
            Log.LogInformation($"CPUCheckForAndroid: ProcessorName = {cpuName}");

            if (cpuName is not null)
            {
                // Each pattern is compiled on every call, so an invalid pattern throws here and
                // goes to the catch block. A null pattern array or a null CPU name skips the
                // blocklist.
                bool isBlocked = unsupportedCPURegexStrings?.Any(reg => new Regex(reg).IsMatch(cpuName)) ?? false;
                if (isBlocked)
                {
                    Asimov.AndroidCompatibilityMetrics((int)AndroidCompatibilityConditions.CpuSupported, false, 0);
                    return false;
                }
            }

            // Zero or a negative minimum disables the cache check but still records a pass.
            if (l3CacheMinSize <= 0)
            {
                // This check had been deliberately ignored
                Asimov.AndroidCompatibilityMetrics((int)AndroidCompatibilityConditions.CpuL3CacheSizeValid, true, 0);
                return true;
            }

            // Check whether the L3 cache is at least the minimum size. If not, fall back to a custom query
            var l3CacheSize = processorInfoObject.GetPropertyValue("L3CacheSize") as uint?;

            Log.LogInformation("L3CacheSize (CIM) = " + (l3CacheSize.HasValue ? l3CacheSize.Value.ToString() : "unknown"));

            // A null CIM value makes this lifted comparison false, so an unknown size falls
            // through to the custom query.
            if (l3CacheSize >= l3CacheMinSize)
            {
                Asimov.AndroidCompatibilityMetrics((int)AndroidCompatibilityConditions.CpuL3CacheSizeValid, true, 0);
                return true;
            }
            else
            {
                // Only the third out value is used; the two L1 values are discarded.
                SystemInformation.TryGetCpuCacheAmount(out var l1data, out var l1instruction, out var l3custom);
                Log.LogInformation($"CPUCacheSize (Custom) l3 = {l3custom}");

                // The custom value is compared with the minimum times 1000. For example, a minimum
                // of 4 gives a threshold of 4000, so 3000 fails and 6000 passes. A custom value of
                // 0 means unknown and counts as a pass.
                bool custom_res = l3custom <= 0 || l3custom >= (uint)(l3CacheMinSize * 1000);
                Asimov.AndroidCompatibilityMetrics((int)AndroidCompatibilityConditions.CpuL3CacheSizeValid, custom_res, 0);
                return custom_res;
            }
        }
        catch (Exception ex)
        {
            Log.LogException("Exception caught in CheckIfProcessorCompatibleAsync", ex);
            // When the processor instance is missing, two metrics are recorded: CpuSupported
            // false, and CpuException here.
            Asimov.AndroidCompatibilityMetrics((int)AndroidCompatibilityConditions.CpuException, false, ex.HResult);
            throw;
        }
    }

    /// <summary>
    /// Finds the physical disk behind the default package volume and decides by its media type. A
    /// volume with no physical disk record passes as a virtual disk, and a drive whose partition
    /// can't be found fails.
    /// </summary>
    public async Task<bool> CanInstallOnSSDAsync()
    {
        Log.LogInformation("CanInstallOnSSDAsync method invoked");

        try
        {
            // Keeps only the drive letter; for example, a mount point "c:\" becomes "C", which
            // matches MSFT_Partition's DriveLetter.
            string diskLetter = new PackageManager().GetDefaultPackageVolume().MountPoint.ToUpper()
                            .Substring(0, 1);
            Log.LogInformation("Selected disk letter: " + diskLetter);

            ManagementScope ms = new ("\\\\.\\root\\microsoft\\windows\\storage");
            ms.Connect();
            ObjectQuery q1 = new ("SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter=\"" + diskLetter + "\"");
            ManagementObjectSearcher mos = new (ms, q1);
            ManagementBaseObject? disk = null;

            // Because ManagementObjectSearcher.Get() is not 100% synchronized, (maybe bug), we need to program our own waiting logic
            for(int i = 0; i < 20; i++)
            {
                // Tries up to 20 times with 50 ms pauses, about one second in all, before treating
                // the partition as missing.
                disk = mos.Get().Cast<ManagementBaseObject>().FirstOrDefault();
                if (disk is null) 
                { 
                    await Task.Delay(50);
                    continue;
                }
                break;
            }
                
            if (disk is not null)
            {
                // The partition's DiskNumber is used as the physical disk's DeviceId in the next
                // query.
                var drivenum = disk["DiskNumber"].ToString();
                if (!string.IsNullOrEmpty(drivenum))
                {
                    ObjectQuery q2 = new ("SELECT MediaType FROM MSFT_PhysicalDisk WHERE DeviceId=\"" + drivenum + "\"");
                    ManagementObjectSearcher mos2 = new (ms, q2);
                    var mediatypereport = mos2.Get().Cast<ManagementBaseObject>()
                        .FirstOrDefault();
                    if (mediatypereport is not null)
                    {
                        ushort mediaType = (ushort)mediatypereport["MediaType"];
                        Log.LogInformation($"Physical disk found. MediaType: {mediaType}");
                        // Any value other than 3 or 0 counts as SSD; for example, 4 returns true
                        // and 3 returns false.
                        bool isSSD = (mediaType != 3 && mediaType != 0);
                        // This metric records only that a physical disk was found; the SSD answer
                        // itself is the return value.
                        Asimov.AndroidCompatibilityMetrics((int)AndroidCompatibilityConditions.SsdDetected, true, 0);
                        return isSSD;
                    }
                    else
                    {
                        // No MSFT_PhysicalDisk row for the disk number is taken as a virtual disk
                        // and allowed.
                        Log.LogInformation("Physical disk not found, assuming it is a virtual disk.");
                        Asimov.AndroidCompatibilityMetrics((int)AndroidCompatibilityConditions.VirtualDiskDetected, true, 0);
                        return true;
                    }
                }
            }

            // Reached when no partition matched the drive letter or its DiskNumber was empty.
            Asimov.AndroidCompatibilityMetrics((int)AndroidCompatibilityConditions.SsdDetected, false, 0);
            return false;
        }
        catch (Exception)
        {
            throw;
        }
    }

    /// <summary>
    /// Polls up to 16 times, 500 ms apart, so it waits about 8 seconds before returning null.
    /// Errors on any attempt are ignored and the attempt is retried.
    /// </summary>
    public static async Task<Process?> GetWSAProcessAsync()
    {
        int retryNumbers = 16;
        for (int i = 0; i < retryNumbers; ++i)
        {
            try
            {
                Process[] processes = Process.GetProcessesByName("WsaClient");
                if (processes != null)
                {
                    // Only processes with a main window are considered; the title must contain
                    // both strings of this first filter, ignoring case.
                    var retProc = processes.FirstOrDefault(p =>
                    {
                        if (p.MainWindowHandle == IntPtr.Zero) return false;
                        var title = WindowManager.GetWindowTitle(p.MainWindowHandle);
                        return (title != null) && (title.IndexOf("amazon", StringComparison.OrdinalIgnoreCase) >= 0)
                            && !(title.IndexOf("appstore", StringComparison.OrdinalIgnoreCase) < 0);
                    });

                    // From the seventh attempt on (i is 6 or more), looser matches are allowed:
                    // first the second title filter, then any WsaClient process with a window.
                    if (retProc == null && i >= 6)
                    {
                        retProc = processes.FirstOrDefault(p =>
                        {
                            if (p.MainWindowHandle == IntPtr.Zero) return false;
                            var title = WindowManager.GetWindowTitle(p.MainWindowHandle);
                            return (title != null) && (title.IndexOf("Windows Subsystem", StringComparison.OrdinalIgnoreCase) >= 0)
                                && !(title.IndexOf("Android", StringComparison.OrdinalIgnoreCase) < 0);
                        });

                        if (retProc == null)
                        {
                            retProc = processes.FirstOrDefault(p => p.MainWindowHandle != IntPtr.Zero);
                        }
                    }

                    if (retProc != null) return retProc;
                }
            }
            catch
            {
                // ignored
            }

            // The delay runs only when no match was returned on this attempt.
            await Task.Delay(500);
        }

        return null;
    }

    /// <summary>
    /// Returns false when no WsaClient window appears within GetWSAProcessAsync's polling or when
    /// this app's main window handle is zero. Otherwise the Store window is placed behind the
    /// client window.
    /// </summary>
    public async Task<bool> MoveStoreToBackgroundAsync()
    {
        Log.LogInformation("MoveStoreToBackgroundAsync method invoked");

        Process? wsaProcess = await GetWSAProcessAsync();
        if (wsaProcess == null || wsaProcess.MainWindowHandle == IntPtr.Zero)
        {
            return false;
        }

        IntPtr hWnd = WindowHelper.GetHwndOfMainWindow();
        if (hWnd == IntPtr.Zero)
        {
            return false;
        }

        WindowManager.MoveWindowToBackground(hWnd, wsaProcess.MainWindowHandle);
        return true;
    }

    /// <summary>
    /// CreateSubKey opens the key or creates it, and the flag is written as the integer 1 or 0.
    /// </summary>
    public async Task EnableWSAAnalyticsAsync(bool isEnabled)
    {
        using var registryKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\Microsoft\\WSA");
        registryKey.SetValue("OptionalDiagnosticDataEnabled", isEnabled ? 1 : 0);
    }

    /// <summary>
    /// Returns the first instance or null for a null or empty collection; callers treat null as a
    /// missing processor.
    /// </summary>
    private static ManagementObject GetFirstItem(ManagementObjectCollection collection)
    {
        if (collection is null)
        {
            return null;
        }

        var enumerator = collection.GetEnumerator();
        if (enumerator.MoveNext())
        {
            return enumerator.Current as ManagementObject;
        }

        return null;
    }

    /// <summary>
    /// Member values are passed as ints to the metrics logger, so changing the numbers changes what
    /// is reported.
    /// </summary>
    private enum AndroidCompatibilityConditions
    {
        CpuSupported = 0,
        CpuL3CacheSizeValid = 1,
        CpuException = 2,
        SsdDetected = 3,
        VirtualDiskDetected = 4,
    }
}
