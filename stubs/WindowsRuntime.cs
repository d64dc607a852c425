// Stand-in for the Windows runtime APIs that src/ calls: packages, the install queue and the launcher, read from the stand-ins' data folder.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using WinStore.Stubs;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.ApplicationModel
{
    public sealed class Package
    {
        internal Package(string displayName)
        {
            DisplayName = displayName;
        }

        /// <summary>
        /// The store app's package; its display name is the title of the store's main window.
        /// </summary>
        public static Package Current => new(StubData.Text("DisplayName"));

        public string DisplayName { get; }
    }
}

namespace Windows.Management.Deployment
{
    public sealed class PackageManager
    {
        /// <summary>
        /// Rows of the Packages file: user SID, package family name, display name.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId, string packageFamilyName) =>
            StubData.Rows("Packages").Where(r => r[0] == userSecurityId && r[1] == packageFamilyName).Select(r => new Package(r[2])).ToList();

        public PackageVolume GetDefaultPackageVolume() => new(StubData.Text("DefaultPackageVolume"));
    }

    public sealed class PackageVolume
    {
        internal PackageVolume(string mountPoint)
        {
            MountPoint = mountPoint;
        }

        public string MountPoint { get; }
    }
}

namespace Windows.ApplicationModel.Store.Preview.InstallControl
{
    public enum AppInstallState
    {
        Pending,
        ReadyToDownload,
        Completed,
    }

    public sealed class AppInstallStatus
    {
        internal AppInstallStatus(AppInstallState installState, bool isStaged)
        {
            InstallState = installState;
            IsStaged = isStaged;
        }

        public AppInstallState InstallState { get; }

        public bool IsStaged { get; }
    }

    public sealed class AppInstallManager
    {
        /// <summary>
        /// Rows of the AppInstallItems file: product id, install state, staged.
        /// </summary>
        public IReadOnlyList<AppInstallItem> AppInstallItems =>
            StubData.Rows("AppInstallItems").Select(r => new AppInstallItem(r[0], (AppInstallState)Enum.Parse(typeof(AppInstallState), r[1]), bool.Parse(r[2]))).ToList();
    }

    public sealed class AppInstallItem
    {
        private AppInstallState _installState;
        private readonly bool _isStaged;

        internal AppInstallItem(string productId, AppInstallState installState, bool isStaged)
        {
            ProductId = productId;
            _installState = installState;
            _isStaged = isStaged;
        }

        public event TypedEventHandler<AppInstallItem, object> StatusChanged;

        public string ProductId { get; }

        public AppInstallStatus GetCurrentStatus() => new(_installState, _isStaged);

        /// <summary>
        /// Goes on with the install: a moment later, on another thread, the item completes.
        /// </summary>
        public void Restart()
        {
            _installState = AppInstallState.Pending;
            Task.Delay(1000).ContinueWith(_ =>
            {
                _installState = AppInstallState.Completed;
                StatusChanged?.Invoke(this, null);
            });
        }
    }
}

namespace Windows.System
{
    public static class Launcher
    {
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            Console.Error.WriteLine($"Launcher: opening {uri}");
            return Task.FromResult(true);
        }
    }
}
