/*
 * Validates outbound file blocks against the requested offset, the fixed block size, the listing
 * size cap and the rule that only the final block carries a hash.
 */
namespace Zenvodor;
/// <summary>File sizes.</summary>
public static class FieldFiles
{
    public const int BlockSize = 512 * 1024;
    public const int ListLimit = 16 * 1024 * 1024;

    /// <summary>Lower hash.</summary>
    public static bool Key(string? value)
    {
        // Null, uppercase or non-64-character strings fail.
        return value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);
    }

    /// <summary>Block shape.</summary>
    public static bool Valid(FileBlock part, long position, bool listing)
    {
        // For a Total of 600 KiB, position 0 needs exactly 512 KiB of data and no hash, while
        // position 524288 needs the remaining 88 KiB plus a valid hash.
        return part.Position == position
            && position >= 0 && position <= part.Total
            && part.Data is not null
            && part.Data.Length == Math.Min(BlockSize, part.Total - position)
            && (!listing || part.Total <= ListLimit)
            && (part.Data.Length == part.Total - position ? Key(part.Sha256) : part.Sha256 is null);
    }
}
