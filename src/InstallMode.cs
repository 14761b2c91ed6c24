namespace EvveVex.AppManager.Installer {

    /// <summary>
    /// Describes how packages are installed.
    /// </summary>
    public enum InstallMode {

        /// <summary>
        /// Package IDs are used as folder names when installing packages.
        /// </summary>
        Scoped,

        /// <summary>
        /// Packages are installed "flat" to the destination folder.
        /// </summary>
        /// <remarks>
        /// This option should only be used if the package being installed is made up of
        /// exactly one file (such as an ASP.NET Core shared framework non-metapackage).
        /// </remarks>
        Flat,

    }
}
