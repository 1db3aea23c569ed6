/*
 * Record of a build's managed files and packages; both trailing arrays default to null.
 */
namespace Zenvodor;

public record Manifest(
    int SchemaVersion,
    int CompanyId,
    int ProductId,
    long BuildNo,
    Draft Detail,
    Entry[] ManagedFiles,
    Package[] Packages,
    string[]? ProtectedPaths = null,
    Package[]? InstallChain = null);
