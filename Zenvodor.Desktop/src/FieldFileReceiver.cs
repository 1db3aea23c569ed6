/*
 * Fetches field-PC files through the relay on the business PC. List validates a listing and
 * remembers it with its company and device, and Save downloads only file entries from that
 * listing. Both use Transfer, which posts a selection under a new request id, polls for blocks by
 * position, checks the final hash and always deletes the request.
 */
using System.IO;using System.Security.Cryptography;using System.Text.Json;
namespace Zenvodor.Desktop;
/// <summary>업무 PC의 파일 선택부터 덮어쓰기 없는 임시 저장까지 관리합니다.</summary>
public sealed class FieldFileReceiver(Link link,Action<string,object> notify){
 readonly Link link=link;readonly Action<string,object>notify=notify;int company;Guid device;FieldFileEntry[]entries=[];
 /// <summary>
 /// The 38-second deadline is renewed after each accepted block, and a null block means no answer
 /// yet. The first block fixes the total, which for files must equal the listed size.
 /// </summary>
 async Task Transfer(int c,Guid pc,string key,bool list,long? expected,Stream output,string label,CancellationToken ct){
  string path=$"/v1/admin/companies/{c}/devices/{pc}/files";Guid id=Guid.NewGuid();
  using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(ct);deadline.CancelAfter(TimeSpan.FromSeconds(38));
  CancellationToken stop=deadline.Token;
  using IncrementalHash digest=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
  try{
   notify("progress",new{text="현장 PC 응답 대기 · "+label,done=0,total=0,busy=true});
   await link.Json("POST",path,new FileSelection(id,key,list),ct:stop);
   long position=0;
   while(true){
     JsonElement response=await link.Json("GET",path+"/"+id+"?position="+position,ct:stop);
     FileBlock?block=JsonSerializer.Deserialize<FileBlock>(response.GetProperty("block"),Wire.Json);
     if(block==null){await Task.Delay(210,stop);continue;}
     if(!FieldFiles.Valid(block,position,list)||(expected is {} total && total!=block.Total))throw new Fault("현장 파일의 크기나 전송 위치가 변경됐습니다.",422);
     expected=block.Total;await output.WriteAsync(block.Data,stop);digest.AppendData(block.Data);position+=block.Data.Length;
     notify("progress",new{text=label,done=position,total=block.Total,busy=true});
     if(position==block.Total){
      string hash=Convert.ToHexStringLower(digest.GetHashAndReset());
      if(hash!=block.Sha256)throw new Fault("현장 원본과 다운로드한 파일의 해시가 다릅니다.",422);return;}
     deadline.CancelAfter(TimeSpan.FromSeconds(38));
   }
  }catch(OperationCanceledException)when(!ct.IsCancellationRequested){
   // Only deadline expiry, not caller cancellation, becomes this message.
   throw new Fault("현장 PC에서 응답이 없습니다. 런처의 실행·로그인 상태와 버전을 확인해 주세요.",422);
  }finally{
   using CancellationTokenSource cleanup=new(TimeSpan.FromSeconds(4));
   try{await link.Json("DELETE",path+"/"+id,ct:cleanup.Token);}catch(Exception){}
   notify("progressEnd",new{});
  }
 }
 public async Task<FieldFileEntry[]>List(int c,Guid pc,string key,CancellationToken ct){
  using MemoryStream stream=new();
  await Transfer(c,pc,key,true,null,stream,"자료 목록",ct);
  FieldFileEntry[]list=Wire.Read<FieldFileEntry[]>(stream.ToArray());
  // Allows at most 1000 entries with unique keys, and a file name must be a bare name without
  // folder parts.
  if(list.Length>1000
   ||list.Any(e=>!FieldFiles.Key(e.Key)||e.Size<0||string.IsNullOrWhiteSpace(e.Name)||e.Name.Length>260
    ||e.Name.Any(char.IsControl)||!e.Folder&&(e.Name!=Path.GetFileName(e.Name)||Paths.Relative(e.Name)!=e.Name))
   ||list.Select(e=>e.Key).Distinct().Count()!=list.Length)throw new Fault("현장 자료 목록 형식이 올바르지 않습니다.",422);
  // The listing is stored only after validation, so a rejected listing keeps the previous one.
  company=c;device=pc;entries=list;return list;
 }
 /// <summary>
 /// If report.csv is taken, the file becomes report (1).csv, then report (2).csv; only a clash with
 /// an existing entry retries.
 /// </summary>
 static void FinishFile(string temp,string directory,string name){
  string stem=Path.GetFileNameWithoutExtension(name),extension=Path.GetExtension(name);
  for(int number=0;;number++){
   string path=Path.Combine(directory,number==0?name:$"{stem} ({number}){extension}");
   try{File.Move(temp,path);return;}catch(IOException)when(File.Exists(path)||Directory.Exists(path)){}
  }
 }
 public async Task<int>Save(int c,Guid pc,string[]keys,string directory,CancellationToken ct){
  FieldFileEntry[]selection=entries.Where(e=>!e.Folder&&keys.Contains(e.Key,StringComparer.Ordinal)).ToArray();
  // Duplicate, folder or unknown keys make the counts differ and are rejected.
  if(c!=company||pc!=device||keys.Length==0||keys.Length!=selection.Length)throw new Fault("현재 현장 PC의 파일 목록에서 다시 선택해 주세요.",422);
  int done=0;
  try{foreach(FieldFileEntry file in selection){
   string tmp=Path.Combine(directory,".zenvodor-pickup-"+Guid.NewGuid().ToString("N")+".part");
   try{
    // Flush(true) puts the data on disk before the rename, and the finally removes any temp file
    // left behind.
    using(FileStream output=new(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true)){
     await Transfer(c,pc,file.Key,false,file.Size,output,$"{done+1}/{selection.Length} · {file.Name}",ct);output.Flush(true);
    }
    FinishFile(tmp,directory,file.Name);done++;
   }finally{File.Delete(tmp);}
  }}catch(Exception ex) when(done>0){
   // When at least one file was saved, the error states the count; a failure on the first file
   // propagates unchanged.
   throw new Fault($"{selection.Length}개 중 {done}개를 저장했습니다. "+Bridge.Message(ex),422);
  }
  return done;
 }
}
