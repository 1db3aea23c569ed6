/*
 * Company record holding its code and logo colour, revision, asset and hash.
 */
namespace Zenvodor;

public record Company(int CompanyId, string DisplayName, string CompanyCode, string AutoLogoColor,
    long LogoRevision, Guid? LogoAssetId, string LogoSha256);
