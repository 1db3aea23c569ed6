/*
 * Describes one artifact by size and SHA-256 hash; both base fields default to null.
 */
namespace Zenvodor;

public record Package(
    string ArtifactId,
    string Kind,
    long SizeBytes,
    string Sha256,
    long? BaseBuildNo = null,
    string? BaseManifestSha256 = null);
