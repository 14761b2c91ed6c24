using System.ComponentModel.DataAnnotations;

namespace EvveVex.AppManager.Installer {

    /// <summary>
    /// Provides credentials for authenticating with an external source
    /// </summary>
    public class ReleaseChannelCredentials {

        /// <summary>
        /// Gets or sets the username.
        /// </summary>
        [Required]
        public string Username { get; set; } = null!;

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        [Required]
        public string Password { get; set; } = null!;

        /// <summary>
        /// Gets or sets a flag indicating if the password is in clear text.
        /// </summary>
        public bool IsPasswordClearText { get; set; }

    }
}
