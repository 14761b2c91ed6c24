using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace EvveVex.AppManager.Installer {

    /// <summary>
    /// Describes a component that can return release channels.
    /// </summary>
    public interface IChannelProvider {

        /// <summary>
        /// Gets an asynchronous operation that lists the release channels.
        /// </summary>
        /// <param name="cancellationToken">
        /// A cancellation token that can be used to cancel the operation.
        /// </param>
        /// <returns>
        /// A task that represents the operation.
        /// </returns>
        ValueTask<IEnumerable<ReleaseChannelDescriptor>> GetChannelsAsync(
            CancellationToken cancellationToken
        );

    }
}
