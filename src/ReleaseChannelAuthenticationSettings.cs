using System.Security.Cryptography.X509Certificates;

namespace EvveVex.AppManager.Installer
{
  /// <summary>
  /// Contains authentication settings for a release channel.
  /// </summary>
  /// <param name="ClientCertificate">
  ///   The client certificate used to authenticate with the channel.
  /// </param>
  /// <param name="Credentials">
  ///   The username and password to use for authentication.
  /// </param>
  public readonly record struct ReleaseChannelAuthenticationSettings( X509Certificate ClientCertificate, ReleaseChannelCredentials Credentials );

}
