/*
 * Each test gets its own temporary root holding a local folder feed of three built My.App
 * packages, an install folder and a private NuGet packages folder, so downloads never reach the
 * machine-wide cache and Dispose can delete everything. Installers are built from the shared
 * Options helper, and each test changes one setting to pin down a single behaviour: validation,
 * listing, install callbacks and cancellation, flat layout, file extraction, ignored versions,
 * update checks, uninstall and log mapping. ListLogger records every log call so tests can assert
 * on event ids, levels and messages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NuGet.Packaging;
using NuGet.Packaging.Core;
using NuGet.Versioning;
using Xunit;

namespace EvveVex.AppManager.Installer.Tests {

  /// <summary>
  /// Runs the installer against a local folder feed holding My.App 1.0.0, 1.1.0 and 2.0.0-beta.
  /// </summary>
  public sealed class AppInstallerTests : IDisposable {

    /// <summary>
    /// xUnit constructs the class once per test, so each test runs in a fresh temporary root.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("appinstaller-tests").FullName;

    private string Feed => Path.Combine(_root, "feed");

    private string Apps => Path.Combine(_root, "apps");

    public AppInstallerTests() {
      Directory.CreateDirectory(Feed);
      // 2.0.0-beta is the only prerelease, so it is listed or installed only when the channel
      // allows prereleases.
      foreach (var version in new[] { "1.0.0", "1.1.0", "2.0.0-beta" }) {
        var builder = new PackageBuilder { Id = "My.App", Version = NuGetVersion.Parse(version), Description = "Test app" };
        builder.Authors.Add("Tests");
        // The nested lib/app.dll entry lets tests check that subfolders are created and that
        // ExtractFile can skip files.
        builder.Files.Add(new PhysicalPackageFile(new MemoryStream(new byte[] { 1 })) { TargetPath = "app.txt" });
        builder.Files.Add(new PhysicalPackageFile(new MemoryStream(new byte[] { 2 })) { TargetPath = "lib/app.dll" });
        using var stream = File.Create(Path.Combine(Feed, $"My.App.{version}.nupkg"));
        builder.Save(stream);
      }
    }

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The prerelease flag goes to the channel; putting GlobalPackagesFolder under the root keeps
    /// downloads inside the temporary tree.
    /// </summary>
    private AppInstallerOptions Options(bool prerelease = false) => new() {
      PackageId = "My.App",
      Channel = new ReleaseChannel("stable", Feed, prerelease),
      InstallFolder = new DirectoryInfo(Apps),
      GlobalPackagesFolder = new DirectoryInfo(Path.Combine(_root, "packages"))
    };

    [Fact]
    public void Constructor_RequiresPackageIdChannelAndInstallFolder() {
      // A complete set of options works; clearing any one required property makes the constructor
      // itself throw ValidationException.
      Assert.Equal("My.App", new AppInstaller(Options()).PackageId);
      var options = Options();
      options.PackageId = null!;
      Assert.Throws<ValidationException>(() => new AppInstaller(options));
      options = Options();
      options.Channel = null!;
      Assert.Throws<ValidationException>(() => new AppInstaller(options));
      options = Options();
      options.InstallFolder = null!;
      Assert.Throws<ValidationException>(() => new AppInstaller(options));
    }

    [Fact]
    public async Task GetAllVersionsAsync_ListsNewestFirstAndFiltersPrereleasesAndIgnored() {
      // With the default channel, 2.0.0-beta is dropped and versions come newest first, each with
      // a publish date.
      var stable = (await new AppInstaller(Options()).GetAllVersionsAsync()).ToList();
      Assert.Equal(new[] { "1.1.0", "1.0.0" }, stable.Select(x => x.Version.ToString()));
      Assert.All(stable, x => Assert.NotNull(x.Published));

      // With prereleases allowed and "1.1.0" ignored, the list becomes 2.0.0-beta then 1.0.0.
      var options = Options(prerelease: true);
      options.VersionsToIgnore = new[] { "1.1.0" };
      var prerelease = await new AppInstaller(options).GetAllVersionsAsync();
      Assert.Equal(new[] { "2.0.0-beta", "1.0.0" }, prerelease.Select(x => x.Version.ToString()));
    }

    [Fact]
    public async Task GetLatestVersionAsync_ReturnsNewestAllowedOrNullForUnknownPackage() {
      Assert.Equal("1.1.0", (await new AppInstaller(Options()).GetLatestVersionAsync())?.Version.ToString());
      var options = Options();
      options.PackageId = "Unknown.App";
      // An id the feed doesn't have yields null rather than an exception.
      Assert.Null(await new AppInstaller(options).GetLatestVersionAsync());
    }

    [Fact]
    public async Task InstallAsync_RunsCallbacksInOrderWithPackageAndFolders() {
      var options = Options();
      var calls = new List<string>();
      // Each callback records its name, the package identity as text and the folder it was given,
      // so the asserted list checks both the order and the arguments.
      Func<PackageIdentity, string, CancellationToken, Task> Record(string name) => (package, folder, _) => {
        calls.Add($"{name} {package} {folder}");
        return Task.CompletedTask;
      };

      var installed = await new AppInstaller(options).InstallAsync(new InstallOptions {
        OnPackageDownloadStarted = Record("download-started"),
        OnPackageDownloadCompleted = Record("download-completed"),
        OnInstallStarted = Record("install-started"),
        OnInstallCompleted = Record("install-completed")
      });

      Assert.Equal("1.1.0", installed.ToString());
      Assert.True(File.Exists(Path.Combine(Apps, "1.1.0", "lib", "app.dll")));
      // The download hooks get the packages folder, while the install hooks get the version
      // subfolder of the install folder.
      var packages = options.GlobalPackagesFolder!.FullName;
      var folder = Path.Combine(Apps, "1.1.0");
      Assert.Equal(new[] {
        $"download-started My.App.1.1.0 {packages}",
        $"download-completed My.App.1.1.0 {packages}",
        $"install-started My.App.1.1.0 {folder}",
        $"install-completed My.App.1.1.0 {folder}"
      }, calls);
    }

    [Fact]
    public async Task InstallAsync_GivenVersionThrowsWhenInstalledUnlessOverwrite() {
      var installer = new AppInstaller(Options());
      var version = NuGetVersion.Parse("1.0.0");
      await installer.InstallAsync(version);
      Assert.True(File.Exists(Path.Combine(Apps, "1.0.0", "app.txt")));
      // A second install of the same version throws unless overwrite is set, in which case the
      // version is returned again.
      await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync(version));
      Assert.Equal(version, await installer.InstallAsync(version, overwrite: true));

      // An install cancelled once extraction has begun leaves no version folder behind.
      using var cancellation = new CancellationTokenSource();
      // The token is cancelled from inside OnInstallStarted, so cancellation is seen only after
      // extraction has begun.
      var cancelled = new InstallOptions { PackageVersion = NuGetVersion.Parse("1.1.0"), OnInstallStarted = (_, _, _) => { cancellation.Cancel(); return Task.CompletedTask; } };
      await Assert.ThrowsAnyAsync<OperationCanceledException>(() => installer.InstallAsync(cancelled, cancellation.Token));
      Assert.False(installer.IsVersionInstalled(cancelled.PackageVersion));
      // The cancelled version can be installed normally afterwards.
      Assert.Equal(cancelled.PackageVersion, await installer.InstallAsync(cancelled.PackageVersion));
    }

    [Fact]
    public async Task InstallAsync_FlatModeInstallsIntoInstallFolder() {
      var options = Options();
      options.InstallMode = InstallMode.Flat;
      // The trailing separator checks that Flat mode still writes straight into the install
      // folder; ExtractFile keeps only app.txt.
      options.InstallFolder = new DirectoryInfo(Apps + Path.DirectorySeparatorChar);
      options.ExtractFile = path => path == "app.txt" ? path : null;
      var installer = new AppInstaller(options);
      // The cast selects the NuGetVersion overload, since a bare null would also match
      // InstallOptions; null installs the latest allowed version.
      await installer.InstallAsync((NuGetVersion?)null);
      Assert.True(File.Exists(Path.Combine(Apps, "app.txt")));
      Assert.True(installer.IsVersionInstalled(NuGetVersion.Parse("1.0.0")));
    }

    [Fact]
    public async Task InstallAsync_ExtractFileRenamesSkipsAndMayNotClimbOut() {
      var options = Options();
      // app.txt is renamed and lib/app.dll is skipped; the assertion below lists only files
      // directly in the version folder.
      options.ExtractFile = path => path == "app.txt" ? "renamed.txt" : null;
      await new AppInstaller(options).InstallAsync(NuGetVersion.Parse("1.0.0"));
      Assert.Equal(new[] { "renamed.txt" }, Directory.GetFiles(Path.Combine(Apps, "1.0.0")).Select(Path.GetFileName));

      // A ".." prefix would put every file outside the version folder, so the install must fail.
      options.ExtractFile = path => Path.Combine("..", path);
      await Assert.ThrowsAsync<InvalidOperationException>(() => new AppInstaller(options).InstallAsync(NuGetVersion.Parse("1.1.0")));
      // Nothing leaks into the install folder and no partial 1.1.0 folder is left behind.
      Assert.False(File.Exists(Path.Combine(Apps, "app.txt")));
      Assert.False(Directory.Exists(Path.Combine(Apps, "1.1.0")));
    }

    [Fact]
    public async Task InstallAsync_RefusesIgnoredAndMissingVersions() {
      var options = Options();
      options.VersionsToIgnore = new[] { "1.0.0" };
      var installer = new AppInstaller(options);
      // An ignored version and one missing from the feed both throw InvalidOperationException.
      await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync(NuGetVersion.Parse("1.0.0")));
      await Assert.ThrowsAsync<InvalidOperationException>(() => installer.InstallAsync(NuGetVersion.Parse("3.0.0")));
      // The install folder is never created, so both checks run before anything is written.
      Assert.False(Directory.Exists(Apps));
    }

    [Fact]
    public async Task InstallAsync_WorksWithNoCache() {
      var options = Options();
      // Bypassing the HTTP cache must still download and install the package.
      options.NoCache = true;
      await new AppInstaller(options).InstallAsync(NuGetVersion.Parse("1.0.0"));
      Assert.True(File.Exists(Path.Combine(Apps, "1.0.0", "app.txt")));
    }

    [Fact]
    public async Task InstalledVersions_IncludeInstallsOfTheSameInstaller() {
      var installer = new AppInstaller(Options());
      Assert.Empty(installer.GetInstalledVersions());

      await installer.InstallAsync((NuGetVersion?)null);

      var version = NuGetVersion.Parse("1.1.0");
      // Installing with no version installs 1.1.0, which the same installer then reports without
      // being recreated.
      Assert.Equal(new[] { version }, installer.GetInstalledVersions());
      Assert.True(installer.IsVersionInstalled(version));
      Assert.False(installer.IsVersionInstalled(NuGetVersion.Parse("1.0.0")));
      // In the default Scoped mode each version sits in a subfolder named by its normalized
      // version.
      Assert.Equal(Path.Combine(Apps, "1.1.0"), installer.GetInstallFolderForVersion(version).FullName);
    }

    [Fact]
    public async Task CheckForUpdateAsync_ReportsOnlyVersionsNewerThanInstalledOrGiven() {
      var installer = new AppInstaller(Options());
      // With nothing installed the latest version counts as an update; once it is installed no
      // update is reported.
      Assert.Equal("1.1.0", (await installer.CheckForUpdateAsync())?.Version.ToString());
      await installer.InstallAsync((NuGetVersion?)null);
      Assert.Null(await installer.CheckForUpdateAsync());

      // A given current version replaces the installed one as the baseline: 1.0.0 gets 1.1.0
      // offered, 1.1.0 gets null.
      Assert.Equal("1.1.0", (await installer.CheckForUpdateAsync(NuGetVersion.Parse("1.0.0")))?.Version.ToString());
      Assert.Null(await installer.CheckForUpdateAsync(NuGetVersion.Parse("1.1.0")));
    }

    [Fact]
    public async Task Uninstall_RemovesInstalledVersionAndLogsEvents() {
      var logger = new ListLogger();
      var installer = new AppInstaller(Options(), logger);
      var version = NuGetVersion.Parse("1.0.0");
      await installer.InstallAsync(version);

      Assert.True(installer.Uninstall(version));
      Assert.False(Directory.Exists(Path.Combine(Apps, "1.0.0")));
      Assert.False(installer.Uninstall(version));
      // Event id 4 is filtered out so its count doesn't matter; the other ids must appear exactly
      // once, in this order.
      Assert.Equal(new[] { 1, 2, 3, 5, 6 }, logger.Entries.Select(x => x.Id.Id).Where(id => id != 4));
    }

    [Fact]
    public void NuGetLoggerWrapper_PassesMessagesAtMatchingLevels() {
      var logger = new ListLogger();
      var wrapper = new NuGetLoggerWrapper(logger);
      // LoggerBase.Log(level, text) wraps each level in a message, and the values are enumerated
      // from Debug upward, matching the expected list.
      foreach (NuGet.Common.LogLevel level in Enum.GetValues<NuGet.Common.LogLevel>()) {
        wrapper.Log(level, $"{level} message");
      }

      Assert.Equal(new[] {
        (LogLevel.Trace, "Debug message"),
        (LogLevel.Debug, "Verbose message"),
        (LogLevel.Information, "Information message"),
        (LogLevel.Information, "Minimal message"),
        (LogLevel.Warning, "Warning message"),
        (LogLevel.Error, "Error message")
      }, logger.Entries.Select(x => (x.Level, x.Message)));
    }

    [Fact]
    public void PackageVersionMetadata_ConvertsToVersionAndNullToNull() {
      var version = NuGetVersion.Parse("1.2.3");
      // The implicit conversion hands back the same NuGetVersion instance, and a null metadata
      // value converts to null.
      NuGetVersion converted = new PackageVersionMetadata(version, null);
      Assert.Same(version, converted);
      PackageVersionMetadata? missing = null;
      NuGetVersion? none = missing;
      Assert.Null(none);
    }

    /// <summary>
    /// IsEnabled always returns true, so every call is recorded, and BeginScope supplies no scope.
    /// </summary>
    private sealed class ListLogger : ILogger<AppInstaller> {

      public List<(LogLevel Level, EventId Id, string Message)> Entries { get; } = new();

      public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

      public bool IsEnabled(LogLevel logLevel) => true;

      public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) {
        // The formatter runs at once, so the stored message is the final text, e.g. the
        // "{Message}" template becomes the NuGet message itself.
        Entries.Add((logLevel, eventId, formatter(state, exception)));
      }
    }
  }
}
