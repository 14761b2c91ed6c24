using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NuGet.Common;
using NuGet.Configuration;
using NuGet.Packaging.Core;
using NuGet.Protocol;
using NuGet.Protocol.Core.Types;
using NuGet.Versioning;

namespace EvveVex.AppManager.Installer {

  /// <summary>
  /// NuGet-based app installer.
  /// </summary>
  public sealed partial class AppInstaller {

    private readonly AppInstallerOptions _options;

    private readonly ILogger<AppInstaller> _logger;


    /// <summary>
    /// The ID of the app package.
    /// </summary>
    public string PackageId => _options.PackageId;


    /// <summary>
    /// The <see cref="ReleaseChannel" /> being used.
    /// </summary>
    public ReleaseChannel Channel => _options.Channel;


    /// <summary>
    /// The folder where app versions will be installed to.
    /// </summary>
    public DirectoryInfo InstallFolder => _options.InstallFolder;


    /// <summary>
    /// Creates a new <see cref="AppInstaller" /> instance.
    /// </summary>
    /// <param name="options">
    ///   The installer options to use.
    /// </param>
    /// <param name="logger">
    ///   The installer logger instance.
    /// </param>
    public AppInstaller(AppInstallerOptions options, ILogger<AppInstaller> logger = null) {
      if (options == null) {
        throw new ArgumentNullException(nameof(options));
      }

      // Validation includes all properties, so invalid options fail here rather than later during
      // a feed call.
      Validator.ValidateObject(options, new ValidationContext(options), true);

      _options = options;
      _logger = logger ?? NullLogger<AppInstaller>.Instance;
    }


    internal static PackageSource CreatePackageSource(ReleaseChannel channel) {
      if (channel == null) {
        throw new ArgumentNullException(nameof(channel));
      }

      Validator.ValidateObject(channel, new ValidationContext(channel), true);

      return CreatePackageSourceCore(channel);
    }

    private static PackageSource CreatePackageSourceCore(ReleaseChannel channel) {
      // isPersistable is false, so this source is never written to NuGet configuration.
      var packageSource = new PackageSource(channel.Source, channel.Name, isEnabled: true, isOfficial: false, isPersistable: false);

      if (channel.ClientCertificate != null) {
        packageSource.ClientCertificates = new System.Runtime.CompilerServices.ReadOnlyCollectionBuilder<System.Security.Cryptography.X509Certificates.X509Certificate>() {
          channel.ClientCertificate
        }.ToReadOnlyCollection();
      }

      if (channel.Credentials != null) {
        // Credentials are scoped to the channel source URL, which the SDK uses to match them to
        // requests.
        packageSource.Credentials = new PackageSourceCredential(
          channel.Source,
          channel.Credentials.Username,
          channel.Credentials.Password,
          channel.Credentials.IsPasswordClearText,
          null
        );
      }

      return packageSource;
    }


    /// <summary>
    /// Gets the folder where the specified version of the app will be installed to.
    /// </summary>
    /// <param name="version">
    ///   The version.
    /// </param>
    /// <returns>
    ///   The install folder.
    /// </returns>
    public DirectoryInfo GetInstallFolderForVersion(NuGetVersion version) {
      if (version == null) {
        throw new ArgumentNullException(nameof(version));
      }

      // In Flat mode every version maps to the same folder, so IsVersionInstalled and Uninstall
      // act on the whole install folder whatever version is passed.
      if (_options.InstallMode == InstallMode.Flat) {
        return _options.InstallFolder;
      }

      // The folder name is the normalized version, for example "1.02.0" becomes "1.2.0". This is
      // what lets GetInstalledVersions and GetLatestLocalVersion parse folder names back into
      // versions.
      return new DirectoryInfo(Path.Combine(_options.InstallFolder.FullName, version.ToNormalizedString()));
    }


    /// <summary>
    /// Gets all available versions from the feed.
    /// </summary>
    /// <param name="cancellationToken">
    ///   A cancellation token that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A task that will return an <see cref="IEnumerable{PackageVersionMetadata}" /> containing all available versions.
    /// </returns>
    public async Task<IEnumerable<PackageVersionMetadata>> GetAllVersionsAsync(CancellationToken cancellationToken = default) {
      using (var cacheContext = GetCacheContext()) {
        var repository = GetSourceRepository();
        var logger = GetSdkLogger();

        return await GetAllPackagesFromRepositoryAsync(repository, cacheContext, logger, cancellationToken).ConfigureAwait(false);
      }
    }


    /// <summary>
    /// Checks for the latest version of the app in the feed.
    /// </summary>
    /// <param name="cancellationToken">
    ///   A cancellation token that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A task that will return a <see cref="PackageVersionMetadata" /> containing the latest version info.
    /// </returns>
    public async Task<PackageVersionMetadata?> GetLatestVersionAsync(CancellationToken cancellationToken = default) {
      using (var cacheContext = GetCacheContext()) {
        var repository = GetSourceRepository();
        var logger = GetSdkLogger();

        var found = await GetLatestPackageFromRepositoryAsync(repository, cacheContext, logger, cancellationToken).ConfigureAwait(false);
        return found == null ? null : new PackageVersionMetadata(found);
      }
    }


    /// <summary>
    /// Gets all installed versions.
    /// </summary>
    /// <returns>
    ///   An <see cref="IEnumerable{T}" /> containing the installed versions.
    /// </returns>
    public IEnumerable<NuGetVersion> GetInstalledVersions() {
      // Refresh drops the Exists answer cached before an install created the folder.
      _options.InstallFolder.Refresh();
      if (!_options.InstallFolder.Exists) {
        yield break;
      }

      // Only folder names that parse as versions are listed. Nothing is reported in Flat mode
      // unless such subfolders happen to exist, and ignored versions are not filtered out here.
      foreach (var folder in _options.InstallFolder.EnumerateDirectories()) {
        if (NuGetVersion.TryParse(folder.Name, out var version)) {
          yield return version;
        }
      }
    }


    /// <summary>
    /// Checks if the specified version is installed.
    /// </summary>
    /// <param name="version">
    ///   The version identifier.
    /// </param>
    /// <returns>
    ///   <c>true</c> if installed, or <c>false</c> if not.
    /// </returns>
    public bool IsVersionInstalled(NuGetVersion version) {
      if (version == null) {
        throw new ArgumentNullException(nameof(version));
      }

      return GetInstallFolderForVersion(version).Exists;
    }


    /// <summary>
    /// Installs the specified version of the app, or the latest version if none is specified.
    /// </summary>
    /// <param name="options">
    ///   The <see cref="InstallOptions" /> or <c>null</c> to use the default install options.
    /// </param>
    /// <param name="cancellationToken">
    ///   A cancellation token that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A task that will return an <see cref="NuGetVersion" /> with the installed version.
    /// </returns>
    public async Task<NuGetVersion> InstallAsync(InstallOptions options, CancellationToken cancellationToken = default) {
      if (options == null) {
        options = new InstallOptions();
      }

      // The cache context lives until the download and extraction have finished because the
      // download context depends on it.
      using (var cacheContext = GetCacheContext()) {
        var repository = GetSourceRepository();
        var logger = GetSdkLogger();

        PackageIdentity packageToInstall;

        // With no version given, the newest non-ignored version on the feed is installed. An
        // explicitly requested version goes through the same ignore rules and throws if it is
        // ignored.
        if (options.PackageVersion == null) {
          packageToInstall = (await GetLatestPackageFromRepositoryAsync(repository, cacheContext, logger, cancellationToken).ConfigureAwait(false))?.Identity;
        } else {
          packageToInstall = await GetSpecificVersionFromRepositoryAsync(repository, options.PackageVersion, cacheContext, logger, cancellationToken).ConfigureAwait(false);
        }

        // Reached when the feed has no versions left after filtering, or the package id is
        // unknown.
        if (packageToInstall == null) {
          throw new InvalidOperationException($"Package '{_options.PackageId}' not found in feed '{repository.PackageSource.SourceUri}', or no installable versions were available.");
        }

        var packageInstallDir = GetInstallFolderForVersion(packageToInstall.Version);
        var normalizedVersion = packageToInstall.Version.ToNormalizedString();

        // In Flat mode the install folder is the same for every version, so once it exists every
        // later install needs Overwrite.
        if (packageInstallDir.Exists && !options.Overwrite) {
          throw new InvalidOperationException($"Package '{packageToInstall.Id}' @ {normalizedVersion} is already installed in '{packageInstallDir.FullName}'.");
        }

        // When no global packages folder is configured, the NuGet default is taken from empty
        // settings, so no user or machine NuGet.config affects where downloads are cached.
        var globalPackagesFolder = _options.GlobalPackagesFolder != null
          ? _options.GlobalPackagesFolder.FullName
          : SettingsUtility.GetGlobalPackagesFolder(NullSettings.Instance);

        LogStartingPackageDownload(packageToInstall.Id, normalizedVersion, globalPackagesFolder);

        if (options.OnPackageDownloadStarted != null) {
          await options.OnPackageDownloadStarted(packageToInstall, globalPackagesFolder, cancellationToken).ConfigureAwait(false);
        }

        var downloadResource = await repository.GetResourceAsync<DownloadResource>(cancellationToken).ConfigureAwait(false);

        // Only a configured folder is created here; the default global packages folder is left to
        // the SDK.
        if (_options.GlobalPackagesFolder != null) {
          _options.GlobalPackagesFolder.Create();
        }

        using (var downloadedPackage = await downloadResource.GetDownloadResourceResultAsync(
          packageToInstall,
          // NuGet refuses a NoCache context without a direct-download folder.
          new PackageDownloadContext(cacheContext, cacheContext.GeneratedTempFolder, directDownload: false) {
            ClientPolicyContext = NuGet.Packaging.Signing.ClientPolicyContext.GetClientPolicy(NullSettings.Instance, logger)
          },
          globalPackagesFolder,
          logger,
          cancellationToken).ConfigureAwait(false)) {

          // AvailableWithoutStream also counts as success, because the package reader below is
          // used rather than the raw stream.
          if (downloadedPackage.Status != DownloadResourceResultStatus.Available && downloadedPackage.Status != DownloadResourceResultStatus.AvailableWithoutStream) {
            throw new InvalidOperationException("Unable to download package.");
          }

          if (options.OnPackageDownloadCompleted != null) {
            await options.OnPackageDownloadCompleted(packageToInstall, globalPackagesFolder, cancellationToken).ConfigureAwait(false);
          }


          LogStartingInstall(packageToInstall.Id, normalizedVersion, packageInstallDir.FullName);

          if (options.OnInstallStarted != null) {
            await options.OnInstallStarted(packageToInstall, packageInstallDir.FullName, cancellationToken).ConfigureAwait(false);
          }

          // Read before Create, so that a failed install removes only a folder that it created.
          var installDirExisted = packageInstallDir.Exists;
          packageInstallDir.Create();

          try {
            var packageFiles = await downloadedPackage.PackageReader.GetFilesAsync(cancellationToken).ConfigureAwait(false);

            // An install folder given with a trailing separator keeps it in FullName, so it is
            // trimmed before the one separator is added.
            var destinationFileFullPathPrefix = Path.TrimEndingDirectorySeparator(packageInstallDir.FullName) + Path.DirectorySeparatorChar;

            await downloadedPackage.PackageReader.CopyFilesAsync(
              packageInstallDir.FullName,
              packageFiles,
              (sourceFile, targetPath, stream) => {
                if (_options.ExtractFile != null) {
                  // The SDK hands over a target path under the install folder, so stripping the
                  // folder and its separator leaves the path inside the package. For example,
                  // "C:\apps\1.0.0\lib\a.dll" becomes "lib\a.dll".
                  var relativePath = targetPath.Substring(destinationFileFullPathPrefix.Length);
                  var installPath = _options.ExtractFile(relativePath);

                  // A null from ExtractFile skips the file. Any other value replaces the relative
                  // target path, which allows files to be renamed or moved within the install
                  // folder.
                  if (installPath == null) {
                    return null;
                  }

                  targetPath = Path.Combine(packageInstallDir.FullName, installPath);
                }

                var targetFile = new FileInfo(targetPath);

                if (targetFile.Directory == null) {
                  return null;
                }

                // Rejects any target that resolves outside the install folder, including a name
                // returned by ExtractFile that climbs out with "..". The trailing separator in the
                // prefix keeps a sibling folder such as "1.0.0-x" from passing as "1.0.0".
                if (!targetFile.FullName.StartsWith(destinationFileFullPathPrefix, StringComparison.OrdinalIgnoreCase)) {
                  throw new InvalidOperationException($"File '{sourceFile}' is not allowed to be installed outside of the package install directory.");
                }

                LogInstallingFile(targetFile.FullName);

                // Parent folders are created for each file because package entries can sit in nested
                // paths that packageInstallDir.Create alone does not produce.
                targetFile.Directory.Create();

                // FileMode.Create truncates an existing file, so a reinstall with Overwrite replaces
                // files in place. Files from an earlier install that the new package does not
                // contain are left behind.
                using (var fileStream = targetFile.Open(FileMode.Create, FileAccess.Write)) {
                  stream.CopyTo(fileStream);
                }

                // The returned path is what the SDK records as extracted; null marks the file as not
                // copied.
                return targetPath;
              },
              logger,
              cancellationToken).ConfigureAwait(false);
          } catch {
            // A cancelled or failed extraction must not leave a partial folder that counts as
            // installed.
            if (!installDirExisted) {
              packageInstallDir.Delete(true);
            }

            throw;
          }

          LogInstallComplete(packageToInstall.Id, normalizedVersion, packageInstallDir.FullName);

          if (options.OnInstallCompleted != null) {
            await options.OnInstallCompleted(packageToInstall, packageInstallDir.FullName, cancellationToken).ConfigureAwait(false);
          }

          return packageToInstall.Version;
        }
      }
    }


    /// <summary>
    /// Checks for available updates.
    /// </summary>
    /// <param name="cancellationToken">
    ///   A cancellation token that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A task that will return a <see cref="PackageVersionMetadata" /> containing the latest version info, or <c>null</c> if no newer version is available.
    /// </returns>
    public async Task<PackageVersionMetadata?> CheckForUpdateAsync(CancellationToken cancellationToken = default) {
      // With nothing installed, or only ignored versions installed, this passes null and any
      // version on the feed is reported as an update.
      var currentVersion = GetLatestLocalVersion();
      return await CheckForUpdateCoreAsync(currentVersion?.Version, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks for available updates.
    /// </summary>
    /// <param name="currentVersion">
    ///   The current version being used.
    /// </param>
    /// <param name="cancellationToken">
    ///   A cancellation token that can be used to cancel the operation.
    /// </param>
    /// <returns>
    ///   A task that will return a <see cref="PackageVersionMetadata" /> containing the latest version info, or <c>null</c> if no newer version is available.
    /// </returns>
    public async Task<PackageVersionMetadata?> CheckForUpdateAsync(NuGetVersion currentVersion, CancellationToken cancellationToken = default) {
      if (currentVersion == null) {
        throw new ArgumentNullException(nameof(currentVersion));
      }

      return await CheckForUpdateCoreAsync(currentVersion, cancellationToken).ConfigureAwait(false);
    }

    private async Task<PackageVersionMetadata?> CheckForUpdateCoreAsync(NuGetVersion version, CancellationToken cancellationToken) {
      using (var cacheContext = GetCacheContext()) {
        var repository = GetSourceRepository();
        var logger = GetSdkLogger();

        var latest = await GetLatestPackageFromRepositoryAsync(repository, cacheContext, logger, cancellationToken).ConfigureAwait(false);
        if (latest == null) {
          return null;
        }

        // Equal or higher local versions count as up to date. A version that is newer locally than
        // anything on the feed therefore never yields an update.
        if (version != null && version >= latest.Identity.Version) {
          return null;
        }

        return new PackageVersionMetadata(latest);
      }
    }


    /// <summary>
    /// Uninstalls the specified version of the app.
    /// </summary>
    /// <param name="version">
    ///   The version to uninstall.
    /// </param>
    /// <returns>
    ///   <c>true</c> if uninstalled, or <c>false</c> if the version was not installed.
    /// </returns>
    public bool Uninstall(NuGetVersion version) {
      if (version == null) {
        throw new ArgumentNullException(nameof(version));
      }

      var folder = GetInstallFolderForVersion(version);
      if (!folder.Exists) {
        return false;
      }

      LogStartingUninstall(_options.PackageId, version.ToNormalizedString(), folder.FullName);

      // Deletes recursively; in Flat mode this removes the whole install folder.
      folder.Delete(true);

      LogUninstallComplete(_options.PackageId, version.ToNormalizedString(), folder.FullName);

      return true;
    }


    /// <summary>
    /// A new cache context per operation; NoCache makes the SDK bypass its HTTP cache and query the
    /// feed again.
    /// </summary>
    private SourceCacheContext GetCacheContext() {
      return new SourceCacheContext {
        NoCache = _options.NoCache
      };
    }

    /// <summary>
    /// A new repository is built for each call from the current channel options.
    /// </summary>
    private SourceRepository GetSourceRepository() {
      return Repository.Factory.GetCoreV3(CreatePackageSourceCore(_options.Channel));
    }

    /// <summary>
    /// SDK logging is discarded unless enabled, and otherwise goes to the installer logger.
    /// </summary>
    private NuGet.Common.ILogger GetSdkLogger() {
      if (!_options.EnableNuGetLogging) {
        return NuGet.Common.NullLogger.Instance;
      }

      return new NuGetLoggerWrapper(_logger);
    }

    /// <summary>
    /// Picks the highest installed version that is not ignored, so a prerelease folder is skipped
    /// on a stable channel.
    /// </summary>
    private PackageIdentity GetLatestLocalVersion() {
      InstallFolder.Refresh();
      if (!InstallFolder.Exists) {
        return null;
      }

      NuGetVersion latestVersion = null;

      foreach (var dir in InstallFolder.EnumerateDirectories()) {
        if (NuGetVersion.TryParse(dir.Name, out var currentVersion) && !IgnoreVersion(currentVersion)) {
          if (latestVersion == null || currentVersion > latestVersion) {
            latestVersion = currentVersion;
          }
        }
      }

      if (latestVersion == null) {
        return null;
      }

      return new PackageIdentity(_options.PackageId, latestVersion);
    }

    private async Task<IEnumerable<PackageVersionMetadata>> GetAllPackagesFromRepositoryAsync(SourceRepository repository, SourceCacheContext cacheContext, NuGet.Common.ILogger logger, CancellationToken cancellationToken) {
      // Results are sorted newest first before ignored versions are dropped, so the array is in
      // descending version order.
      return (await (await repository
        .GetResourceAsync<PackageMetadataResource>(cancellationToken)
        .ConfigureAwait(false))
        .GetMetadataAsync(
          _options.PackageId,
          _options.Channel.Prerelease,
          false,
          cacheContext,
          logger,
          cancellationToken)
        .ConfigureAwait(false))
      .Where(x => {
        return x.Identity.HasVersion;
      })
      .OrderByDescending(x => {
        return x.Identity.Version;
      })
      .Where(x => {
        return !IgnoreVersion(x.Identity.Version);
      })
      .Select(x => {
        return new PackageVersionMetadata(x.Identity.Version, x.Published);
      }).ToArray();
    }

    /// <summary>
    /// Returns null when the feed holds no usable version. The first item after the descending sort
    /// is the newest allowed version.
    /// </summary>
    private async Task<IPackageSearchMetadata> GetLatestPackageFromRepositoryAsync(SourceRepository repository, SourceCacheContext cacheContext, NuGet.Common.ILogger logger, CancellationToken cancellationToken) {
      return (await (await repository
        .GetResourceAsync<PackageMetadataResource>(cancellationToken)
        .ConfigureAwait(false))
        .GetMetadataAsync(
          _options.PackageId,
          _options.Channel.Prerelease,
          false,
          cacheContext,
          logger,
          cancellationToken)
        .ConfigureAwait(false))
      .Where(x => {
        return x.Identity.HasVersion;
      })
      .OrderByDescending(x => {
        return x.Identity.Version;
      })
      .Where(x => {
        return !IgnoreVersion(x.Identity.Version);
      })
      .FirstOrDefault();
    }

    private async Task<PackageIdentity> GetSpecificVersionFromRepositoryAsync(SourceRepository repository, NuGetVersion version, SourceCacheContext cacheContext, NuGet.Common.ILogger logger, CancellationToken cancellationToken) {
      if (IgnoreVersion(version)) {
        throw new InvalidOperationException($"Version '{version}' is in the list of versions to ignore.");
      }

      // Checks existence only by id and version. An unlisted version can therefore be installed
      // here even though the listing methods exclude it.
      var exists = await (await repository
        .GetResourceAsync<FindPackageByIdResource>(cancellationToken)
        .ConfigureAwait(false))
        .DoesPackageExistAsync(
          _options.PackageId,
          version,
          cacheContext,
          logger,
          cancellationToken)
        .ConfigureAwait(false);

      if (!exists) {
        throw new InvalidOperationException($"Package '{_options.PackageId}' @ {version} does not exist in feed '{repository.PackageSource.SourceUri}'.");
      }

      return new PackageIdentity(_options.PackageId, version);
    }

    private bool IgnoreVersion(NuGetVersion version) {
      // Prereleases are always ignored on a non-prerelease channel, whatever VersionsToIgnore
      // holds.
      if (version.IsPrerelease && !_options.Channel.Prerelease) {
        return true;
      }

      if (_options.VersionsToIgnore == null) {
        return false;
      }

      // Matching uses the normalized form without case, so an entry such as "1.2.0-Beta" matches
      // version 1.2.0-beta but "1.2" does not match 1.2.0.
      return _options.VersionsToIgnore.Contains(version.ToNormalizedString(), StringComparer.OrdinalIgnoreCase);
    }


    [LoggerMessage(
      EventId = 1,
      Level = Microsoft.Extensions.Logging.LogLevel.Information,
      Message = "Downloading package '{packageId}' @ {version}. Global packages folder: {globalPackagesFolder}")]
    private partial void LogStartingPackageDownload(string packageId, string version, string globalPackagesFolder);


    [LoggerMessage(
      EventId = 2,
      Level = Microsoft.Extensions.Logging.LogLevel.Information,
      Message = "Installing package '{packageId}' @ {version}. Install folder: {installDir}")]
    private partial void LogStartingInstall(string packageId, string version, string installDir);


    [LoggerMessage(
      EventId = 3,
      Level = Microsoft.Extensions.Logging.LogLevel.Information,
      Message = "Installed package '{packageId}' @ {version}. Install folder: {installDir}")]
    private partial void LogInstallComplete(string packageId, string version, string installDir);


    [LoggerMessage(
      EventId = 4,
      Level = Microsoft.Extensions.Logging.LogLevel.Debug,
      Message = "Installing file: {file}")]
    private partial void LogInstallingFile(string file);


    [LoggerMessage(
      EventId = 5,
      Level = Microsoft.Extensions.Logging.LogLevel.Information,
      Message = "Uninstalling package '{packageId}' @ {version}. Install folder: {installDir}")]
    private partial void LogStartingUninstall(string packageId, string version, string installDir);


    [LoggerMessage(
      EventId = 6,
      Level = Microsoft.Extensions.Logging.LogLevel.Information,
      Message = "Uninstalled package '{packageId}' @ {version}. Install folder: {installDir}")]
    private partial void LogUninstallComplete(string packageId, string version, string installDir);
  }
}
