using NuGet.Protocol.Core.Types;
using NuGet.Versioning;
using System;

namespace EvveVex.AppManager.Installer
{
    /// <summary>
    /// Represents metadata about a package 
    /// </summary>
    /// <param name="Version">
    /// The version of the package the metadata refers to.
    /// </param>
    /// <param name="Published">
    /// The date the package was published on, or <c>null</c> if published 
    /// date is unknown.
    /// </param>
    public record struct PackageVersionMetadata(
        NuGetVersion Version,
        DateTimeOffset? Published
    )
    {

        /// <summary>
        /// Creates a new <see cref="PackageVersionMetadata"/> instance.
        /// </summary>
        internal PackageVersionMetadata(IPackageSearchMetadata metadata)
            : this(
                  metadata.Identity.Version,
                  metadata.Published
              )
        { }


        /// <summary>
        /// Casts instance to <see cref="NuGetVersion"/>.
        /// </summary>
        /// <param name="metadata">
        /// The metadata to convert.
        /// </param>
        /// <returns>
        /// The <see cref="NuGetVersion"/> representing the version
        /// the metadata references.
        /// </returns>
        public static implicit operator NuGetVersion(PackageVersionMetadata metadata) {
            // Only the version survives the cast, so comparisons made through it ignore Published.
            // A default instance has a null Version, and this returns that null.
            return metadata.Version;
        }

        /// <summary>
        /// Casts instance to <see cref="NuGetVersion"/>.
        /// </summary>
        /// <param name="metadata">
        /// The metadata to convert.
        /// </param>
        /// <returns>
        /// The <see cref="NuGetVersion"/> representing the version
        /// the metadata references, or <c>null</c> if 
        /// <paramref name="metadata"/> is <c>null</c>.
        /// </returns>
        public static implicit operator NuGetVersion?(PackageVersionMetadata? metadata) {
            // A missing metadata value converts to null instead of throwing, so an optional lookup
            // result can be used directly as a nullable version. When a value is present, only its
            // Version is returned.
            return metadata?.Version;
        }

    }

}
