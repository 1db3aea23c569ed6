namespace Zenvodor;
/// <summary>Install journal.</summary>
public record Journal(Installed? Previous, Installed Target, Change[] Changes);
