/*
 * Names a feature and the license tier it requires.
 */
namespace Shell.Core.Interfaces;

public record FeatureDefinition(
    string Id,
    string Name,
    string Description,
    LicenseTier RequiredTier
);
