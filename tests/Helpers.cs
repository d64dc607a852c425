using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using WinStore.DesktopExtension;
using WinStore.StoreApp;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WinStore.DesktopExtension.Tests
{
    /// <summary>
    /// Runs of the built extension with a data folder of their own, copied from the run's stand-in data.
    /// </summary>
    internal sealed class Extension : IDisposable
    {
        public Extension()
        {
            Tool("cp", $"-r \"{Environment.GetEnvironmentVariable("WINSTORE_STUB_DATA")}/.\" \"{Data}\"");
        }

        public string Data { get; } = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Write(string file, string text) => File.WriteAllText(Path.Combine(Data, file), text);

        /// <summary>
        /// Starts the extension alone; returns its exit code and what it and its children wrote on standard error.
        /// </summary>
        public (int ExitCode, string Log) Run(params string[] args) => Finish(Start(args));

        /// <summary>
        /// Starts the extension as the store app does, makes the calls, then closes the connection.
        /// </summary>
        public (int ExitCode, string Log) Serve(Action<StoreAppHost> calls)
        {
            var host = new StoreAppHost();
            var extension = Start();
            try
            {
                Assert.True(host.WaitForConnection(20000));
                calls(host);
            }
            finally
            {
                host.Dispose();
            }

            return Finish(extension);
        }

        public object Call(string method, params object[] arguments)
        {
            object result = null;
            Serve(host => result = host.Call(method, arguments));
            return result;
        }

        public void Dispose() => Directory.Delete(Data, true);

        private (Process, System.Threading.Tasks.Task<string>) Start(params string[] args)
        {
            var startInfo = new ProcessStartInfo(new Uri(typeof(IDesktopExtensionMethods).Assembly.CodeBase).LocalPath, string.Join(" ", args.Select(a => $"\"{a}\"")))
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            startInfo.EnvironmentVariables["WINSTORE_STUB_DATA"] = Data;
            var process = Process.Start(startInfo);
            return (process, process.StandardError.ReadToEndAsync());
        }

        private static (int, string) Finish((Process Process, System.Threading.Tasks.Task<string> Log) run)
        {
            using (run.Process)
            {
                run.Process.WaitForExit();
                return (run.Process.ExitCode, run.Log.Result);
            }
        }

        /// <summary>
        /// Reads and removes an HKCU value in a new application domain: Mono keeps the keys that a
        /// domain has read, so that domain would not see what the extension wrote since.
        /// </summary>
        public static object TakeRegistryValue(string keyName, string valueName)
        {
            var domain = AppDomain.CreateDomain("registry", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("key", keyName);
                domain.SetData("name", valueName);
                domain.DoCallBack(TakeRegistryValue);
                return domain.GetData("value");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void TakeRegistryValue()
        {
            var domain = AppDomain.CurrentDomain;
            var valueName = (string)domain.GetData("name");
            using var key = Registry.CurrentUser.OpenSubKey((string)domain.GetData("key"), true);
            domain.SetData("value", key.GetValue(valueName));
            key.DeleteValue(valueName);
        }

        public static string Tool(string program, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }

    /// <summary>
    /// An X window of class ApplicationFrameWindow with the given title.
    /// </summary>
    internal sealed class Window : IDisposable
    {
        private readonly Process _process;

        public Window(string title)
        {
            _process = Process.Start("xmessage", $"-title \"{title}\" window");
            Id = long.Parse(Extension.Tool("xdotool", $"search --sync --onlyvisible --name \"^{title}$\"").Split('\n')[0]);
            Extension.Tool("xdotool", $"set_window --class ApplicationFrameWindow {Id}");
        }

        public long Id { get; }

        /// <summary>
        /// Reads X properties once the window manager has had a moment to act.
        /// </summary>
        public string Properties(string names)
        {
            Thread.Sleep(500);
            return Extension.Tool("xprop", $"-id {Id} {names}");
        }

        public void Dispose()
        {
            _process.Kill();
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
