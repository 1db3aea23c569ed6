
/*
 * Record bundling a choice, manifest hash, run-after flag and requirements.
 */
namespace Zenvodor.Desktop;

public record RequirementOffer(Choice Choice, string ManifestHash, bool RunAfter, Requirement[] Items);
