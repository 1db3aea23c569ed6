/*
 * Describes one launcher release by product, deployment, version, size and SHA-256.
 */
namespace Zenvodor;

public record LauncherRelease(string Product,Guid DeploymentId,string Version,long Bytes,string Sha256);
