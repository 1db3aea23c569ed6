using System.Text.Json.Serialization;

namespace Zenvodor;

/// <summary>Icon asset reference.</summary>
public record IconAsset(Guid AssetId, string Sha256);

/// <summary>Product descriptor with roles and protected paths.</summary>
public record Product(int ProductId, int CompanyId, string DisplayName, string ProductCode, Role[] Roles, string[]? ProtectedPaths = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IconAsset? Icon = null);

/// <summary>Release notes categories.</summary>
public record Notes(string[] NewFeatures, string[] Improvements, string[] Fixes, string[] Notices);

/// <summary>Compatibility declaration for update safety.</summary>
public record Compatibility(string Code, int ReadMin, int ReadMax, int Writes, bool RequiresMigration,
    int MinWindowsBuild = 0, string TargetArch = "x64", string MinLauncher = "1.0.0", bool RollbackVerified = false);

/// <summary>Build draft.</summary>
public record Draft(string DisplayVersion, string Summary, Notes ReleaseNotes, Role[] Roles, Compatibility Compatibility, long? BaseBuildNo);

/// <summary>File entry.</summary>
public record Entry(string Path, long SizeBytes, string Sha256);
