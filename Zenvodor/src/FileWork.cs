namespace Zenvodor;
/// <summary>Inbound file work.</summary>
public record FileWork(Guid RequestId, string Key, bool Listing, long Position);
