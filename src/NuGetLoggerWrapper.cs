using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using NuGet.Common;

namespace EvveVex.AppManager.Installer {

  /// <summary>
  /// Passes NuGet SDK messages on to a <see cref="Microsoft.Extensions.Logging.ILogger" />.
  /// </summary>
  internal sealed class NuGetLoggerWrapper : LoggerBase {

    private readonly Microsoft.Extensions.Logging.ILogger _logger;


    /// <summary>
    /// Creates a new <see cref="NuGetLoggerWrapper" /> instance.
    /// </summary>
    /// <param name="logger">
    ///   The logger that receives the NuGet messages.
    /// </param>
    public NuGetLoggerWrapper(Microsoft.Extensions.Logging.ILogger logger) {
      _logger = logger;
    }


    /// <inheritdoc />
    public override void Log(ILogMessage message) {
      var level = message.Level switch {
        NuGet.Common.LogLevel.Debug => Microsoft.Extensions.Logging.LogLevel.Trace,
        NuGet.Common.LogLevel.Verbose => Microsoft.Extensions.Logging.LogLevel.Debug,
        NuGet.Common.LogLevel.Information or NuGet.Common.LogLevel.Minimal => Microsoft.Extensions.Logging.LogLevel.Information,
        NuGet.Common.LogLevel.Warning => Microsoft.Extensions.Logging.LogLevel.Warning,
        _ => Microsoft.Extensions.Logging.LogLevel.Error
      };

      _logger.Log(level, "{Message}", message.Message);
    }


    /// <inheritdoc />
    public override Task LogAsync(ILogMessage message) {
      Log(message);
      return Task.CompletedTask;
    }

  }
}
