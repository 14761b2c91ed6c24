using System.Threading;
using System.Threading.Tasks;

namespace EvveVex.AppManager.Installer {

    /// <summary>
    /// Describes a component that can return authentication credentials for release channels.
    /// </summary>
    public interface IChannelCredentialsProvider {

        /// <summary>
        /// Gets an asynchronous operation that retrieves optional authentication crednetials for a release channel.
        /// </summary>
        /// <param name="channel">
        /// The release channel to obtain credentials for.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token that can be used to cancel the operation.
        /// </param>
        /// <returns>
        /// A task that represents the operation.  The task result contains the optional credentials to
        /// use for authenticatig with the specified channel.
        /// </returns>
        ValueTask<ReleaseChannelAuthenticationSettings?> GetCredentialsAsync(
            ReleaseChannelDescriptor channel,
            CancellationToken cancellationToken
        );

    }
}
