using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;

namespace EvveVex.AppManager.Installer {

  /// <summary>
  /// Options for an <see cref="AppInstaller" />.
  /// </summary>
  public class AppInstallerOptions {

    /// <summary>
    /// The ID of the app package.
    /// </summary>
    [Required]
    public string PackageId { get; set; } = null!;

    /// <summary>
    /// The <see cref="ReleaseChannel" /> whose feed the app is installed from.
    /// </summary>
    [Required]
    public ReleaseChannel Channel { get; set; } = null!;

    /// <summary>
    /// The folder where app versions are installed to.
    /// </summary>
    [Required]
    public DirectoryInfo InstallFolder { get; set; } = null!;

    /// <summary>
    /// How versions are laid out in <see cref="InstallFolder" />.
    /// </summary>
    public InstallMode InstallMode { get; set; } = InstallMode.Scoped;

    /// <summary>
    /// The NuGet global packages folder that downloads are cached in, or <c>null</c> to use the
    /// NuGet default.
    /// </summary>
    public DirectoryInfo? GlobalPackagesFolder { get; set; }

    /// <summary>
    /// Chooses the install path of each package file, or skips the file by returning <c>null</c>.
    /// </summary>
    public FileInstallPathDelegate? ExtractFile { get; set; }

    /// <summary>
    /// When <c>true</c>, the NuGet HTTP cache is bypassed and the feed is queried again.
    /// </summary>
    public bool NoCache { get; set; }

    /// <summary>
    /// When <c>true</c>, NuGet SDK messages are written to the installer logger.
    /// </summary>
    public bool EnableNuGetLogging { get; set; }

    /// <summary>
    /// Normalized version strings that are never listed, installed or offered as updates.
    /// </summary>
    public IEnumerable<string>? VersionsToIgnore { get; set; }

  }
}
