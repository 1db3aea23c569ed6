using System.IO;using System.Text.Json;
namespace Zenvodor.Desktop;
/// <summary>업무 PC가 현장 PC에 요청하는 보호 중계의 상태와 이어 받기 계약입니다.</summary>
public sealed record FieldFileEntry(string Key,string Name,bool Folder,long Size,DateTimeOffset Modified);
public sealed record FileWork(Guid RequestId,string Key,bool Listing,long Position);
public sealed record FileBlock(long Position,long Total,byte[] Data,string? Sha256);
sealed record FileSelection(Guid RequestId,string Key,bool Listing);
static class FieldFiles{
 /// <summary>
 /// Accepts a block only at the expected offset, 1 to 524288 bytes long (0 for an empty file), under 16 MiB for listings
 /// or 20 GiB for files, with a lowercase SHA-256 present exactly on the block that reaches Total.
 /// </summary>
 public static bool Valid(FileBlock block,long expected,bool listing)=>block.Total>=0 && (listing?block.Total<=Zenvodor.FieldFiles.ListLimit:block.Total<=20*1073741824L) && block.Position==expected && (block.Data.Length is >0 and<=Zenvodor.FieldFiles.BlockSize || block.Total==0) && (expected+block.Data.Length==block.Total)==(block.Sha256!=null) && (block.Sha256==null || System.Text.RegularExpressions.Regex.IsMatch(block.Sha256,"^[0-9a-f]{64}$"));
 /// <summary>
 /// The empty key means the top level; any other key must already be in normalized relative form
 /// and must not end in a control character.
 /// </summary>
 public static bool Key(string key)=>key=="" || (Paths.Relative(key)==key && !char.IsControl(key[^1]));
}
