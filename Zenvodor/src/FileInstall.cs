namespace Zenvodor;
/// <summary>Installed manifest.</summary>
public record Installed(Manifest Manifest, string ManifestSha256);
/// <summary>Pending transfer.</summary>
public record Transfer(int Company, int Product, long Build, string ManifestSha256, string CurrentHash);
/// <summary>Install change.</summary>
public record Change(string Path, bool Existed);
