namespace Zenvodor;
/// <summary>One outbound file response.</summary>
public record FileBlock(long Position, long Total, byte[] Data, string? Sha256 = null);
