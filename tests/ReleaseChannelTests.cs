/*
 * Checks that ReleaseChannel rejects badly formed aliases, that ReleaseChannelDescriptor reads and
 * writes JSON with lowercase names, and that a channel's credentials and client certificate reach
 * the NuGet package source.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Xunit;

namespace EvveVex.AppManager.Installer.Tests {

  public class ReleaseChannelTests {

    [Fact]
    public void Validation_RejectsBlankAndBadlyFormedAliases() {
      bool IsValid(params string?[] aliases) {
        var channel = new ReleaseChannel("stable", "https://example.invalid/v3/index.json", aliases: aliases);
        // Passing true validates every property, so the alias rules are applied and not just the
        // required checks.
        return Validator.TryValidateObject(channel, new ValidationContext(channel), new List<ValidationResult>(), true);
      }

      Assert.True(IsValid("beta-2", "latest"));
      Assert.False(IsValid(" "));
      // Aliases that are blank or start with a hyphen fail, while letters, digits and inner
      // hyphens pass.
      Assert.False(IsValid("-beta"));
    }

    [Fact]
    public void Json_ReadsAndWritesLowercaseNames() {
      var json = """{"name":"beta","aliases":["preview"],"source":"/feeds/beta","description":"Beta builds","prerelease":true}""";
      var descriptor = JsonSerializer.Deserialize<ReleaseChannelDescriptor>(json)!;
      // Aliases is reused from the parsed value so equality doesn't hinge on comparing two
      // separate arrays; the contents are checked next.
      Assert.Equal(new ReleaseChannelDescriptor { Name = "beta", Aliases = descriptor.Aliases, Source = "/feeds/beta", Description = "Beta builds", Prerelease = true }, descriptor);
      Assert.Equal(new[] { "preview" }, descriptor.Aliases);
      // Serializing must reproduce the input exactly, including property order and lowercase
      // names.
      Assert.Equal(json, JsonSerializer.Serialize(descriptor));
    }

    [Fact]
    public void CreatePackageSource_PassesCredentialsAndClientCertificate() {
      using var key = RSA.Create(2048);
      using var certificate = new CertificateRequest("CN=test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
        .CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
      var channel = new ReleaseChannel("private", "https://example.invalid/v3/index.json") {
        ClientCertificate = certificate,
        Credentials = new ReleaseChannelCredentials { Username = "user", Password = "secret", IsPasswordClearText = true }
      };

      var source = AppInstaller.CreatePackageSource(channel);

      Assert.Equal("https://example.invalid/v3/index.json", source.Source);
      Assert.Equal("user", source.Credentials.Username);
      Assert.Equal("secret", source.Credentials.Password);
      Assert.Same(certificate, Assert.Single(source.ClientCertificates));
      // A copy with an invalid name makes CreatePackageSource throw, so the channel is validated
      // before conversion.
      Assert.Throws<ValidationException>(() => AppInstaller.CreatePackageSource(channel with { Name = "-bad" }));
    }
  }
}
