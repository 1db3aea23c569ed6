/*
 * Positional records for the catalog Wire signs and verifies, plus file-listing entries and
 * file-selection requests.
 */
namespace Zenvodor;

public record Catalog(int CatalogSchemaVersion, Guid DeploymentId, long Revision, Company Company, Listing[] Products);

public record Listing(Product Product, Release[] Builds, Candidate[] Stable, Candidate[] Test, long[] Withdrawn);

public record FieldFileEntry(string Key, string Name, bool Folder, long Size, DateTime? Modified);
public record FileSelection(Guid RequestId, string Key, bool Listing);
