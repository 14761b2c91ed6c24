using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace EvveVex.AppManager.Installer;

/// <summary>
/// Represents a named release channel pairing one or more name aliases with a package source URI,
/// optional description, and prerelease flag.
/// </summary>
public record ReleaseChannelDescriptor : IValidatableObject
{

  private const int ChannelNameMaxLength = 100;

  /// <summary>
  /// The first character cannot be a hyphen: "beta-2" passes, "-beta" fails.
  /// </summary>
  [StringSyntax("regex")]
  private const string ChannelNamePattern = @"^[A-Za-z0-9_][A-Za-z0-9_-]*$";

  /// <summary>
  /// The canonical name of the release channel.
  /// </summary>
  [Required]
  [MaxLength(ChannelNameMaxLength)]
  [RegularExpression(ChannelNamePattern)]
  [JsonPropertyName("name")]
  public string Name { get; init; } = null!;

  /// <summary>
  /// Optional name aliases that resolve to the same channel as <see cref="Name"/>.
  /// </summary>
  [MaxLength(10)]
  [JsonPropertyName("aliases")]
  public string[]? Aliases { get; init; }

  /// <summary>
  /// The URI of the package source for this channel.
  /// </summary>
  [Required]
  [MaxLength(1_000)]
  [JsonPropertyName("source")]
  public string Source { get; init; } = null!;

  /// <summary>
  /// An optional human-readable description of the release channel.
  /// </summary>
  [MaxLength(1_000)]
  [JsonPropertyName("description")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public string? Description { get; init; }

  /// <summary>
  /// A value indicating whether the release channel includes prerelease packages.
  /// </summary>
  [JsonPropertyName("prerelease")]
  [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
  public bool Prerelease { get; init; }

  /// <summary>
  /// Explicit implementation forwards to the protected virtual method so derived records can extend
  /// validation.
  /// </summary>
  IEnumerable<ValidationResult> IValidatableObject.Validate(ValidationContext validationContext) =>
    Validate(validationContext);

  /// <summary>
  /// Validates the current state of the object.
  /// </summary>
  protected virtual IEnumerable<ValidationResult> Validate(ValidationContext validationContext)
  {

    // Null means no aliases; an empty array yields no results.
    if (Aliases != null)
    {
      // Setting MemberName makes attribute failures name Aliases rather than the record.
      var context = new ValidationContext(this) { MemberName = nameof(Aliases) };
      var regexAttr = new RegularExpressionAttribute(ChannelNamePattern);
      var maxLengthAttr = new MaxLengthAttribute(ChannelNameMaxLength);

      foreach (var alias in Aliases)
      {
        // RegularExpressionAttribute and MaxLengthAttribute accept null and empty strings, so
        // blank aliases must be rejected here; they then skip the other checks.
        if (String.IsNullOrWhiteSpace(alias))
        {
          yield return new ValidationResult(
            "An alias cannot be null or white space.",
            [nameof(Aliases)]);
        }
        else
        {
          // Both checks run, so one alias can yield two results, e.g. "-" repeated 101 times.
          var aliasRegexResult = regexAttr.GetValidationResult(alias, context);
          if (aliasRegexResult is not null)
            yield return aliasRegexResult;

          var aliasMaxLengthResult = maxLengthAttr.GetValidationResult(alias, context);
          if (aliasMaxLengthResult is not null)
            yield return aliasMaxLengthResult;
        }
      }
    }

  }

}
