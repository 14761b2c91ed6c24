using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;

namespace EvveVex.AppManager.Installer {

    /// <summary>
    /// Represents a release channel for package installation.
    /// </summary>
    public record ReleaseChannel : ReleaseChannelDescriptor {

        /// <summary>
        /// Gets a client certificate to use when accessing the remote repository.
        /// </summary>
        public X509Certificate? ClientCertificate { get; init; }

        /// <summary>
        /// Gets optional credentials to use when accessing the remote repository.
        /// </summary>
        public ReleaseChannelCredentials? Credentials { get; init; }

        /// <summary>
        /// Creates a new <see cref="ReleaseChannel"/> object.
        /// </summary>
        public ReleaseChannel() { }

        /// <summary>
        /// Creates a new <see cref="ReleaseChannel"/> object.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="source"></param>
        /// <param name="prerelease"></param>
        /// <param name="description"></param>
        /// <param name="aliases"></param>
        public ReleaseChannel(
            string name,
            string source,
            bool prerelease = false,
            string? description = null,
            string?[]? aliases = null
        ) {
            // Only the descriptor members are set here, so ClientCertificate and Credentials stay
            // null unless an object initializer supplies them. Aliases is stored as passed, so it
            // may be null and may hold null entries; prerelease defaults to false, so channels
            // built with two arguments carry only stable releases.
            Name = name;
            Source = source;
            Prerelease = prerelease;
            Description = description;
            Aliases = aliases;
        }

    }

}
