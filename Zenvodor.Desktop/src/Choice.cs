namespace Zenvodor.Desktop;

/// <summary>
/// One product and role to run; Pin holds a chosen build, null following the recommended one.
/// </summary>
public record Choice(int CompanyId, int ProductId, string RoleCode, long? Pin);
