using System;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Versioning;

namespace EvveVex.AppManager.Installer {
  /// <summary>
  /// Extension methods.
  /// </summary>
  public static class AppInstallerExtensions {

    /// <summary>
    /// Installs the specified version of the app, or the latest version if none is specified.
    /// </summary>
    /// <param name="appInstaller">
    ///   The <see cref="AppInstaller" /> to use.
    /// </param>
    /// <param name="version">
    ///   The <see cref="NuGetVersion" /> to install, or <c>null</c> to install the latest version.
    /// </param>
    /// <param name="overwrite">
    ///   <c>true</c> to overwrite an existing installation.
    /// </param>
    /// <param name="cancellationToken">
    ///   A cancellation token that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A task that will return an <see cref="NuGetVersion" /> with the installed version.
    /// </returns>
    public static async Task<NuGetVersion> InstallAsync(this AppInstaller appInstaller, NuGetVersion version, bool overwrite = false, CancellationToken cancellationToken = default) {
      // The check is needed because an extension method can be invoked on a null reference without
      // a NullReferenceException.
      if (appInstaller == null) {
        throw new ArgumentNullException(nameof(appInstaller));
      }

      // Only version and overwrite are set here; all download and install callbacks stay null. A
      // null version installs the latest allowed version, and an ignored version throws.
      return await appInstaller.InstallAsync(new InstallOptions() {
        PackageVersion = version,
        Overwrite = overwrite
        },
        cancellationToken
      ).ConfigureAwait(false);
    }

  }
}
