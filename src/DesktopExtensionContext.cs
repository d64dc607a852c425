/*
 * Hosts the app-service sidecar inside a WinForms application context, and ends the whole process
 * with exit code 0 when the sidecar's connection fails or closes.
 */
using System.Windows.Forms;
using WinStore.DesktopExtension.Methods;

namespace WinStore.DesktopExtension
{
    internal sealed class DesktopExtensionContext : ApplicationContext
    {
        private readonly DesktopExtensionMethods _sidecar;

        public DesktopExtensionContext(string[] args = null)
        {
            _sidecar = new DesktopExtensionMethods();

            _sidecar.ConnectionFailed += (_, _) =>
            {
                Program.Exit(0);
            };

            _sidecar.ConnectionClosed += (_, _) =>
            {
                Program.Exit(0);
            };
        }

        /// <summary>
        /// SingletonApp calls this again each time another launch signals the running instance.
        /// </summary>
        public void StartAppService()
        {
            _sidecar.InitializeAppService();
        }
    }
}
