namespace WinStore.DesktopExtension
{
    public static class StringConstant
    {
        // Prepare-PC URI keys with parameters
        public const string CompleteAndroidInstallKey = "completeAndroidInstall";    // Mark as successfully installed
        public const string PrepareMiniPDPKey = "prepareMiniPDP";                    // Prepare environment for MiniPDP usage
        public const string DismEnableVMPKey = "dismEnableVMP";                      // Enable VM platform

        /// <summary>
        /// Deep links using this scheme carry the keys below as parameters.
        /// </summary>
        public const string DeepLinkScheme = "ms-windows-store-deskext";

        /// <summary>
        /// Lets a deep link bypass the single-instance check.
        /// </summary>
        public const string SkipSingletonKey = "SkipSingleton";
        public const string ProductIdKey = "productId";
        public const string AmazonAppIdKey = "amazonAppId";
    }
}
