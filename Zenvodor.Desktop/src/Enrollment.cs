/*
 * Records for a server address with deployment id, key pin and token, and a deployment endpoint
 * whose other values are optional.
 */
namespace Zenvodor.Desktop;

public record Enrollment(
    string Address,
    Guid DeploymentId,
    string PublicKeyPin,
    string Token,
    string? TlsPin = null,
    Guid? AccountId = null,
    string? Username = null,
    DateTime? ExpiresUtc = null)
{
    /// <summary>
    /// Formats as the address alone, leaving token and pins out.
    /// </summary>
    public override string ToString() => Address;
}

/// <summary>설치·업데이트에 사용하는 배포 서버 고정값.</summary>
public record FieldEndpoint(
    string Address,
    Guid? DeploymentId = null,
    string? PublicKeyPin = null,
    string? TlsPin = null);
