using System;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Packaging.Core;
using NuGet.Versioning;

namespace EvveVex.AppManager.Installer {

  /// <summary>
  /// Options for <see cref="AppInstaller.InstallAsync(InstallOptions, CancellationToken)" />.
  /// </summary>
  public class InstallOptions {

    /// <summary>
    /// The version to install, or <c>null</c> to install the latest allowed version.
    /// </summary>
    public NuGetVersion? PackageVersion { get; set; }

    /// <summary>
    /// When <c>true</c>, an installed version is installed again.
    /// </summary>
    public bool Overwrite { get; set; }

    /// <summary>
    /// Called with the package and the global packages folder before the download starts.
    /// </summary>
    public Func<PackageIdentity, string, CancellationToken, Task>? OnPackageDownloadStarted { get; set; }

    /// <summary>
    /// Called with the package and the global packages folder after the download completes.
    /// </summary>
    public Func<PackageIdentity, string, CancellationToken, Task>? OnPackageDownloadCompleted { get; set; }

    /// <summary>
    /// Called with the package and the install folder before files are installed.
    /// </summary>
    public Func<PackageIdentity, string, CancellationToken, Task>? OnInstallStarted { get; set; }

    /// <summary>
    /// Called with the package and the install folder after files are installed.
    /// </summary>
    public Func<PackageIdentity, string, CancellationToken, Task>? OnInstallCompleted { get; set; }

  }
}
