/*
 * Answers business-PC file requests on this field PC. Tick, called repeatedly, starts at most one
 * Check at a time. Check polls the relay, reads a listing or a file from the roots built by Areas,
 * and sends it block by block, with a SHA-256 of the whole content on the last block. The shelf is
 * rebuilt when the account scope or the extra folder changes, and Serving blocks folder changes
 * while a transfer runs.
 */
using System.Diagnostics;using System.IO;using System.Security.Cryptography;using System.Text.Json;
namespace Zenvodor.Desktop;
/// <summary>현장 PC에서 업무 PC의 자료 요청을 받아 목록과 파일을 나눠 보냅니다.</summary>
public sealed class FieldFileClient(Link link,Launcher launcher){
 /// <summary>
 /// checking lets Tick avoid overlapping polls; next is the earliest UTC time for the next one.
 /// </summary>
 readonly Link link=link;readonly Launcher launcher=launcher;FieldShelf shelf=new();string? scope;Task? checking;DateTime next;
 public bool Serving{get;private set;}
 public string SharedFolder=>Directory.CreateDirectory(Paths.Under(link.Space,"field-files")).FullName;
 string FolderSetting=>Paths.Under(link.Space,"file-share.json");
 /// <summary>
 /// Errors from a saved folder that is unreadable or no longer passes BusinessFolder are swallowed,
 /// so that folder is simply left out.
 /// </summary>
 public string? ExtraFolder{get{
  Enrollment? account=link.Config;if(account?.AccountId is null)return null;
  try{string?path=Wire.Load<string?>(FolderSetting);return path==null?null:BusinessFolder(path);}
  catch(Exception exception) when(exception is Fault or IOException or UnauthorizedAccessException or JsonException or ArgumentException)
  {return null;}}}
 /// <summary>
 /// Rejects network paths, missing folders, drive roots, non-fixed drives, and folders equal to,
 /// inside or containing a system folder. For example, C:\Users is rejected because it contains the
 /// local app data folder.
 /// </summary>
 static string BusinessFolder(string chosen){
  string path=Path.TrimEndingDirectorySeparator(Path.GetFullPath(chosen));string drive=Path.GetPathRoot(path)!;
  Environment.SpecialFolder[]system=[Environment.SpecialFolder.Windows,Environment.SpecialFolder.ProgramFiles,Environment.SpecialFolder.ProgramFilesX86,
   Environment.SpecialFolder.LocalApplicationData,Environment.SpecialFolder.ApplicationData,Environment.SpecialFolder.CommonApplicationData];
  if(path.StartsWith(@"\\") || !Directory.Exists(path) || Paths.Names.Equals(path,drive) || new DriveInfo(drive).DriveType!=DriveType.Fixed ||
   system.Select(Environment.GetFolderPath).Where(p=>p.Length>0).Any(p=>Paths.Names.Equals(path,p) || path.StartsWith(p+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase) ||
    p.StartsWith(path+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))
   throw new Fault("현장 PC의 업무 자료 폴더를 선택해 주세요.",422);
  Paths.Under(Path.GetDirectoryName(path)!,Path.GetFileName(path));
  return path;}
 public void AddFolder(string? chosen){
  if(Serving)throw new Fault("진행 중인 자료 전송이 끝난 뒤 변경해 주세요.",422);
  if(chosen==null)File.Delete(FolderSetting);
  else Wire.WriteAtomic(FolderSetting,Wire.Bytes(BusinessFolder(chosen)));
  // A new shelf is built for the changed folder set.
  shelf=new();}
 FieldShelf.Area[] Areas(){
  List<FieldShelf.Area>list=[new("현장 자료함",SharedFolder)];
  string? extra=ExtraFolder;if(extra!=null && Directory.Exists(extra))list.Add(new("공유 업무 폴더 · "+Path.GetFileName(extra),extra));
  HashSet<string>paths=new(Paths.Names);
  foreach(Catalog catalog in launcher.Catalogs())foreach(Listing listing in catalog.Products){
   string root=launcher.InstallRoot(catalog.Company.CompanyId,listing.Product.ProductId);
   if(!File.Exists(Path.Combine(root,".zenvodor-deployment","installed.json")))continue;
   Installed? installed=new Install(root).Current;if(installed==null || installed.Manifest.CompanyId!=catalog.Company.CompanyId || installed.Manifest.ProductId!=listing.Product.ProductId)continue;
   // A role entry at bin\app.exe adds keys such as bin/exports, and the empty anchor adds exports
   // under the product root.
   foreach(string anchor in installed.Manifest.Detail.Roles.Select(r=>Path.GetDirectoryName(r.EntryRelativePath)?.Replace('\\','/')??"").Prepend("").Distinct(Paths.Names))
    foreach(string area in new[]{"exports","reports","logs","captures"}){
     string key=anchor.Length==0?area:anchor+"/"+area;string path;
     // Keys that Paths.Under refuses with a Fault are skipped.
     try{path=Paths.Under(root,key);}catch(Fault){continue;}
     if(Directory.Exists(path) && paths.Add(path))list.Add(new(listing.Product.DisplayName+" · "+key,path));
    }
  }
  return [.. list];
 }
 /// <summary>
 /// Polling runs only while an account is enrolled and the device has a name. A scope change resets
 /// the shelf and polls at once; otherwise polls are at least 8 seconds apart.
 /// </summary>
 public void Tick(CancellationToken ct){
  if(checking is {IsCompleted:false} || ct.IsCancellationRequested)return;
  string? current=link.Config?.AccountId is not null && launcher.State.DeviceName!=null?link.Space:null;
  if(current!=scope){shelf=new();scope=current;next=DateTime.MinValue;}
  if(current==null || DateTime.UtcNow<next)return;
  next=DateTime.UtcNow.AddSeconds(8);
  checking=Check(ct);
 }
 async Task<Waiting>Pending(CancellationToken ct)=>JsonSerializer.Deserialize<Waiting>(
  await link.Json("GET","/v1/field/files/next",ct:ct),Wire.Json)!;
 async Task Check(CancellationToken lifetime){
  Enrollment account=link.Config!;FileWork?job=null;bool failed=false;
  using CancellationTokenSource timeout=CancellationTokenSource.CreateLinkedTokenSource(lifetime);timeout.CancelAfter(TimeSpan.FromSeconds(35));
  // The 35-second timeout is renewed after each sent block, so only a stalled step expires.
  CancellationToken ct=timeout.Token;
  try{
   Waiting waiting=await Pending(ct);job=waiting.Work;
   if(job==null || link.Config!=account)return;
   // The input is read strictly forward, so only transfers that start at offset 0 are served.
   Serving=true;if(job.Position!=0)throw new Fault("자료 전송을 다시 요청해 주세요.",422);
   FieldShelf.Area[]roots=Areas();
   using Stream input=job.Listing?new MemoryStream(await Task.Run(()=>Wire.Bytes(shelf.List(job.Key,roots)),ct),false):shelf.Open(job.Key,roots);
   long total=input.Length;if(job.Listing && total>Zenvodor.FieldFiles.ListLimit)throw new Fault("자료 목록이 너무 큽니다.",422);
   using IncrementalHash digest=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
   FileBlock?current=null;FileWork?pending=job;
   while(link.Config==account && !ct.IsCancellationRequested){
    if(pending!=null){if(pending.RequestId!=job.RequestId)return;
     // A repeated request for the same position resends the cached block.
     if(current==null || pending.Position!=current.Position){
      if(input.Position!=pending.Position)throw new Fault("전송 위치가 변경됐습니다.",422);
      // Each block is BlockSize bytes or the remainder. An empty file gives one zero-length block
      // that already reaches the end and carries the hash.
      byte[]data=new byte[(int)Math.Min(Zenvodor.FieldFiles.BlockSize,total-pending.Position)];await input.ReadExactlyAsync(data,ct);digest.AppendData(data);
      if(input.Position==total && input is FileStream file)shelf.CheckVersion(job.Key,file);
      string? sha=input.Position==total?Convert.ToHexStringLower(digest.GetHashAndReset()):null;current=new(pending.Position,total,data,sha);
     }
     await link.Json("PUT","/v1/field/files/"+job.RequestId,current,ct:ct);
     if(current.Sha256!=null)return;timeout.CancelAfter(TimeSpan.FromSeconds(35));
    }
    // A different or missing active request ends this transfer; a null Work just polls again.
    await Task.Delay(180,ct);waiting=await Pending(ct);
    if(waiting.Active!=job.RequestId)return;pending=waiting.Work;
   }
   return;
  }catch(Exception) when(!lifetime.IsCancellationRequested){
   if(job!=null && link.Config==account){try{using CancellationTokenSource cleanup=new(TimeSpan.FromSeconds(3));
    await link.Json("POST","/v1/field/files/"+job.RequestId+"/failed",ct:cleanup.Token);}catch(Exception){}}
   next=DateTime.UtcNow.AddSeconds(job==null?30:2);failed=true;
  }catch(OperationCanceledException){}
  finally{Serving=false;if(job!=null && !failed)next=DateTime.UtcNow;}
 }
 sealed record Waiting(Guid? Active,FileWork? Work);
}
