/*
 * Lets only one process host the app service. The first launch takes a named mutex and runs the
 * message loop, and later launches signal it through a named semaphore to restart the service.
 */
using System.Threading;
using System.Windows.Forms;

namespace WinStore.DesktopExtension
{
    public static class SingletonApp
    {
        static Semaphore _startAppServiceSemaphore = new Semaphore(0, 1, "17071b6d-6fc5-4827-896c-4d38880f7ae0");
        static Mutex _singletonMutex = new Mutex(false, "7398bb04-cedc-44a8-a114-fa5e265e72bc");
        static DesktopExtensionContext _desktopExtensionContext;
        static Thread _threadRef;

        public static void Run()
        {
            // WaitOne(0, true) tries the mutex without waiting, and the code never releases it, so
            // it stays held while the owner runs.
            if (_singletonMutex.WaitOne(0, true))
            {
                _desktopExtensionContext = new DesktopExtensionContext();
                _desktopExtensionContext.StartAppService();

                _threadRef = new Thread(() =>
                {
                    // Wakes once per Release from another launch and restarts the service on each
                    // wake.
                    while (_startAppServiceSemaphore.WaitOne(Timeout.Infinite))
                    {
                        _desktopExtensionContext.StartAppService();
                    }
                }) { IsBackground = true };

                _threadRef.Start();

                ///Initialize State
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(_desktopExtensionContext);
            }
            else
            {
                // Signals the owning process, and then this launch returns.
                _startAppServiceSemaphore.Release();
            }
        }
    }
}
