using System;
using System.IO;
using System.Threading.Tasks;

namespace EvveVex.AppManager.Installer.Example {

  /// <summary>
  /// Lists a feed's versions, installs the latest one when it is an update, and lists the installed
  /// versions.
  /// </summary>
  public static class Program {

    /// <summary>
    /// Runs the example with a feed (a folder of .nupkg files or a v3 index URL), a package id and
    /// an install folder.
    /// </summary>
    public static async Task<int> Main(string[] args) {
      if (args.Length != 3) {
        Console.Error.WriteLine("Usage: <feed folder or v3 index URL> <package id> <install folder>");
        return 1;
      }

      // NuGet takes a local feed by its full path.
      var feed = Directory.Exists(args[0]) ? Path.GetFullPath(args[0]) : args[0];
      var installer = new AppInstaller(new AppInstallerOptions {
        PackageId = args[1],
        Channel = new ReleaseChannel("example", feed),
        InstallFolder = new DirectoryInfo(args[2])
      });

      foreach (var version in await installer.GetAllVersionsAsync()) {
        Console.WriteLine($"Feed version: {version.Version} ({version.Published:u})");
      }

      var update = await installer.CheckForUpdateAsync();
      if (update != null) {
        Console.WriteLine($"Installed: {await installer.InstallAsync(update.Value.Version)}");
      }

      foreach (var version in installer.GetInstalledVersions()) {
        Console.WriteLine($"Installed version: {version}");
      }

      return 0;
    }
  }
}
