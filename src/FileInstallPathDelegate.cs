namespace EvveVex.AppManager.Installer {

    /// <summary>
    /// Represents a delegate function that returns the file name to use when
    /// installing a file from a package.
    /// </summary>
    /// <param name="sourceFile"></param>
    /// <returns></returns>
    public delegate string FileInstallPathDelegate(string sourceFile);

}
