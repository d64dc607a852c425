using System;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Windows.ApplicationModel.Store.Preview.InstallControl;
using Windows.System;
using Windows.Management.Deployment;
using WinStore.DesktopExtension.Methods;

namespace WinStore.DesktopExtension
{
    /// <summary>
    /// Class that implements Actions Required to Complete Install of Android
    /// </summary>
    internal sealed class AndroidActions
    {
        // Product ID corresponding to Windows Subsystem for Android
        public const string WsaProductId = "9P3395VX91NR";

        /// <summary>
        /// Package family name used to ask PackageManager whether the subsystem is already
        /// installed for the current user.
        /// </summary>
        public const string AndroidSubSystemPFN = "MicrosoftCorporationII.WindowsSubsystemForAndroid_8wekyb3d8bbwe";

        /// <summary>
        /// Starts at zero so a waiter blocks until the status handler releases it on a Completed
        /// state.
        /// </summary>
        readonly SemaphoreSlim _installationCompletedSemaphore = new SemaphoreSlim(0);

        /// <summary>
        /// Completes the install of the Android if WSA was finished installing via DISM.
        /// </summary>
        /// <param name="amazonUri">Uri that Amazon specified to illicit this call</param>
        /// <returns>True if we were able to successfully launch the install, false otherwise</returns>
        public async Task<bool> CompleteInstallationAsync(string amazonUri)
        {
            // Overall order: check the installed package, wait for a user token, then poll for the
            // subsystem install item; each step that fails falls through to the next.
            Log.LogInformation($"CompleteInstallationAsync method invoked for {amazonUri}");

            ///Check if Android Subsystem has been installed already. 
            try
            {
                var packageManager = new PackageManager();
                // Scoped to the current user's SID, so an install for another user is not counted.
                var allPackages = packageManager.FindPackagesForUser(WindowsIdentity.GetCurrent().User.Value, AndroidSubSystemPFN);

                // Android Subsystem already installed, complete the install.
                if (allPackages.Any())
                {
                    return DesktopExtensionMethods.LaunchAmazonStoreAppStatic(amazonUri);
                }
            }
            catch (Exception ex)
            {
                // A failed package query is only logged; the install-item path below still runs.
                Log.LogInformation($"Can't check package: {ex}");
            }

            try
            {
                var result = false;
                // Polls at most 30 times, one second apart, so this phase waits about 30 seconds
                // before moving on.
                for (int i = 0; i < 30; i++)
                {
                    // Workaround: Can't call AppInstallManager without impersonation initialized. Wait till we have impersonation token
                    var tokenIdentity = WindowsIdentity.GetCurrent().Token;
                    if (tokenIdentity != IntPtr.Zero)
                    {
                        // Have the identity impersonate the token and undo it.
                        using (var context = WindowsIdentity.Impersonate(tokenIdentity))
                        {
                            Log.LogInformation("Token retrieved in CompleteInstallationAsync");

                            // Impersonation is only a probe that a token exists, so it is undone
                            // right away before AppInstallManager is used.
                            context.Undo();
                            result = true;
                            break;
                        }
                    }
                    await Task.Delay(1000);
                }
                // A missing token is only logged; the install-item lookup still runs.
                if (!result)
                {
                    Log.LogWarning("Unable to get a user token before calling Install Service");
                }
            }
            catch (Exception ex)
            {
                Log.LogException("Exception caught in when trying to get token", ex);
            }

            // productId comes from the URI's query; without it the fallback page URI gets an empty
            // product id.
            var queryStrings = HttpUtility.ParseQueryString(new Uri(amazonUri).Query);
            var productId = queryStrings.Get(StringConstant.ProductIdKey);

            try
            {
                var appInstallManager = new AppInstallManager();

                AppInstallItem? emulatorInstall = null;
                // 48 tries at 2.5 seconds each give a two-minute wait for the subsystem install
                // item to appear.
                for (int retry = 0; retry < 48; retry++)
                {
                    // If there's an emulator install already available, complete it.
                    emulatorInstall = appInstallManager.AppInstallItems.FirstOrDefault((f) => string.Compare(f.ProductId, WsaProductId, true) == 0);
                    if (emulatorInstall != null)
                    {
                        return await CompleteInstallationAsync(emulatorInstall, productId, amazonUri);
                    }
                    await Task.Delay(2500);
                }
                // After a timeout the product page opens, but the method still reports failure.
                await Launcher.LaunchUriAsync(new Uri($"ms-windows-store://pdp/?productid={productId}"));
                Log.LogWarning($"CompleteInstallationAsync failed for {productId} due to AppInstallItems timeout.");
            }
            catch (Exception ex)
            {
                Log.LogException($"CompleteInstallationAsync failed for {productId} due to an exception.", ex);
            }

            return false;
        }

        /// <summary>
        /// Resumes a pending subsystem install, waits up to three minutes for it to complete, then
        /// launches the app store; every failure path opens the product page and returns false.
        /// </summary>
        private async Task<bool> CompleteInstallationAsync(AppInstallItem emulatorInstall, string productId, string amazonUri)
        {
            // If the status show's the install as complete, don't attempt an install.
            if (emulatorInstall.GetCurrentStatus().InstallState == AppInstallState.Completed)
            {
                Log.LogInformation("WSA is already installed, launch Amazon Appstore");
                return DesktopExtensionMethods.LaunchAmazonStoreAppStatic(amazonUri);
            }

            // This app will restart when installation requests a reboot.. wait for install event to finish/cancel
            emulatorInstall.StatusChanged += AppInstallItem_StatusChanged;

            try
            {
                // Restart failures show the product page instead of waiting on an event that would
                // never fire.
                emulatorInstall.Restart();
            }
            catch (Exception ex)
            {
                Log.LogException($"CompleteInstallationAsync failed to restart the install for {productId} due to an exception.", ex);
                await Launcher.LaunchUriAsync(new Uri($"ms-windows-store://pdp/?productid={productId}"));
                return false;
            }

            Log.LogInformation($"Restarting app install item for productId: {productId}");

            // In this thread, OK to block until signaled or timeout
            if (!await _installationCompletedSemaphore.WaitAsync(180000))
            {
                Log.LogWarning($"Time-out waiting for app install item status change for productId: {productId}");
                await Launcher.LaunchUriAsync(new Uri($"ms-windows-store://pdp/?productid={productId}"));
                return false;
            }

            return DesktopExtensionMethods.LaunchAmazonStoreAppStatic(amazonUri);
        }

        /// <summary>
        /// A staged item that drops back to ReadyToDownload is restarted, so the install can go
        /// through several restarts before it reaches Completed.
        /// </summary>
        void AppInstallItem_StatusChanged(AppInstallItem installer, object args)
        {
            var status = installer.GetCurrentStatus();

            switch (status.InstallState)
            {
                case AppInstallState.ReadyToDownload when status.IsStaged:
                    installer.Restart();
                    Log.LogInformation($"Restarting app install item for productId: {installer.ProductId}");
                    break;

                case AppInstallState.Completed:
                    // Unsubscribes before releasing so a later Completed event cannot release the
                    // semaphore again.
                    installer.StatusChanged -= AppInstallItem_StatusChanged;
                    _installationCompletedSemaphore.Release();
                    break;
            }
        }

    }
}
