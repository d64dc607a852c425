// Stand-in for WinStore.Interop.ProcessManagement and WinStore.Interop.SystemInformation on Linux.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WinStore.Interop.ProcessManagement
{
    public static class ProcessManager
    {
        [DllImport("libc")]
        private static extern void _exit(int status);

        /// <summary>
        /// Ends the process at once, like TerminateProcess: no code after the call runs.
        /// </summary>
        public static void TerminateCurrentProcess(int exitCode)
        {
            Console.Out.Flush();
            Console.Error.Flush();
            _exit(exitCode);
        }
    }
}

namespace WinStore.Interop.SystemInformation
{
    public static class SystemInformation
    {
        /// <summary>
        /// Reads this machine's cache sizes, in bytes, from sysfs; 0 where there is no such cache.
        /// </summary>
        public static bool TryGetCpuCacheAmount(out uint l1DataCache, out uint l1InstructionCache, out uint l3Cache)
        {
            l1DataCache = l1InstructionCache = l3Cache = 0;
            try
            {
                foreach (var index in Directory.GetDirectories("/sys/devices/system/cpu/cpu0/cache", "index*"))
                {
                    string Read(string name) => File.ReadAllText(Path.Combine(index, name)).Trim();
                    var size = Read("size");
                    var bytes = uint.Parse(size.TrimEnd('K', 'M')) * (size.EndsWith("M") ? 1024u * 1024 : size.EndsWith("K") ? 1024u : 1u);
                    switch (Read("level") + Read("type"))
                    {
                        case "1Data":
                            l1DataCache = bytes;
                            break;
                        case "1Instruction":
                            l1InstructionCache = bytes;
                            break;
                        case "3Unified":
                            l3Cache = bytes;
                            break;
                    }
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
