// Stand-in for the store app: serves the extension's app service endpoint, starts the extension and makes one call.
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using WinStore.AppServices;
using WinStore.DesktopExtension;

namespace WinStore.StoreApp
{
    public sealed class StoreAppHost : IDisposable
    {
        private readonly NamedPipeServerStream _pipe = new(typeof(IDesktopExtensionMethods).GetCustomAttribute<AppServiceAttribute>().Name,
            PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        private readonly BinaryFormatter _formatter = new();

        public bool WaitForConnection(int milliseconds) => _pipe.WaitForConnectionAsync().Wait(milliseconds);

        /// <summary>
        /// Calls a method of IDesktopExtensionMethods; returns its result, or the exception that it threw.
        /// </summary>
        public object Call(string method, params object[] arguments)
        {
            _formatter.Serialize(_pipe, new object[] { method }.Concat(arguments).ToArray());
            return ((object[])_formatter.Deserialize(_pipe))[0];
        }

        public void Dispose() => _pipe.Dispose();

        /// <summary>
        /// StoreApp.exe Method [arguments...]: a string[] argument is given as comma-separated text.
        /// </summary>
        private static int Main(string[] args)
        {
            var method = typeof(IDesktopExtensionMethods).GetMethod(args[0]);
            var arguments = method.GetParameters().Select((p, i) => p.ParameterType == typeof(string[])
                ? args[i + 1].Split(',') : Convert.ChangeType(args[i + 1], p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            using var host = new StoreAppHost();
            using var extension = Process.Start(typeof(IDesktopExtensionMethods).Assembly.Location);
            if (host.WaitForConnection(10000))
            {
                var result = host.Call(method.Name, arguments);
                Console.WriteLine(result is Exception ex ? $"{method.Name} threw {ex.GetType()} HResult 0x{ex.HResult:X8}"
                    : $"{method.Name} returned {result ?? "(completed)"}");
            }
            else
            {
                Console.WriteLine("The extension did not connect.");
            }

            host.Dispose();
            extension.WaitForExit();
            Console.WriteLine($"The extension exited with {extension.ExitCode}.");
            return extension.ExitCode;
        }
    }
}
