/*
 * Entry point that chooses a launch mode from the command-line arguments. A deep-link URI whose
 * host matches the Android-install key runs the Android install completion and exits with its
 * result. The DISM and mini-PDP switches each do one task and exit. Otherwise the app goes through
 * SingletonApp, unless the skip-singleton switch is present, in which case this process starts its
 * own context and message loop.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WinStore.DesktopExtension.Methods;
using WinStore.Interop.WindowManagement;
using static System.String;
using static WinStore.Interop.ProcessManagement.ProcessManager;
using static WinStore.DesktopExtension.Utils.WindowHelper;

namespace WinStore.DesktopExtension
{
    internal static class Program
    {
        static DesktopExtensionContext _instance;

        [STAThread]
        static void Main(string[] args)
        {
            if (args != null && args.Length > 0 && Uri.TryCreate(args[0], UriKind.Absolute, out var uriResult)
                && uriResult.Scheme == StringConstant.DeepLinkScheme)
            {
                if (Compare(uriResult.Host, StringConstant.CompleteAndroidInstallKey, true) == 0)
                {
                    // Blocks on .Result because Main is synchronous; ManageCompleteAndroidAsync
                    // calls Exit itself with the outcome.
                    _ = ManageCompleteAndroidAsync(args[0]).Result;
                }
            }

            ///Initialize State
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // A true result means a switch was handled and Exit was already called.
            var argsAsyncResult = ManageArgumentsAsync(args).Result;
            if (argsAsyncResult)
            {
                // Return after running the args options.
                return;
            }

            // The switch match is case-insensitive.
            if (!args.Any(a => Compare(a, "/" + StringConstant.SkipSingletonKey, true) == 0))
            {
                SingletonApp.Run();
                return;
            }

            _instance = new DesktopExtensionContext(args);
            _instance.StartAppService();
            Application.Run(_instance);
        }

        private static async Task<bool> ManageCompleteAndroidAsync(string amazonUri)
        {
            var actions = new AndroidActions();
            // A successful install maps to exit code 0 and any failure to -1; the true return is
            // reached only if Exit returns.
            Exit(await actions.CompleteInstallationAsync(amazonUri) ? 0 : -1);
            return true;
        }

        /// <summary>
        /// Handles the incoming arguments in the app.
        /// </summary>
        /// <returns>false if the instance doesn't terminate; in the case that it does true is returned.</returns>
        private static async Task<bool> ManageArgumentsAsync(string[] args)
        {
            if (args != null)
            {
                if (args.Contains("/" + StringConstant.DismEnableVMPKey))
                {
                    // Call DISM to enable VMP operation.
                    var result = -1;
                    try
                    {
                        // result stays -1 if the DISM call throws, so any exception becomes exit
                        // code -1.
                        result = DesktopExtensionMethods.DismEnableVMPStatic(false);
                    }
                    catch { }

                    Exit(result);
                    return true;
                }
                else if (args.Contains("/" + StringConstant.PrepareMiniPDPKey))
                {
                    // Get our HWND
                    var hwnd = GetHwndOfMainWindow();
                    // Hides this package's frame window before exiting with code 0.
                    WindowManager.HideWindow(hwnd);
                    Exit(0);
                    return true;
                }
            }

            return false;
        }

        internal static void Exit(int exitCode)
        {
            TerminateCurrentProcess(exitCode);
        }
    }
}
