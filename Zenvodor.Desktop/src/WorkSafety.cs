/*
 * Decides whether work on an installation folder may start, and holds the locks that keep it
 * exclusive. Acquire rejects an unclean earlier run, can lock two marker files, then refuses while
 * pending publish files exist or Busy finds a job or process tied to the folder. The returned
 * instance keeps its lock streams open until Dispose.
 */
using System.Diagnostics; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Text;
using Microsoft.Win32.SafeHandles;
namespace Zenvodor.Desktop;
public sealed class WorkSafety:IDisposable{const uint QueryLimitedInformation = 0x1000; readonly List<FileStream> locks=[];
 [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h); [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr h,int command);
 [DllImport("kernel32.dll",SetLastError=true)] static extern SafeProcessHandle OpenProcess(uint access,bool inherit,int pid);
 [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)] static extern bool QueryFullProcessImageName(SafeProcessHandle proc,int flags,StringBuilder path,ref int length);
 /// <summary>
 /// The capacity goes in through c and the written length comes back; a process that cannot be
 /// opened yields null.
 /// </summary>
 public static string? Image(Process p) { using var handle=OpenProcess(QueryLimitedInformation,false,p.Id); if(handle.IsInvalid) return null; var s=new StringBuilder(32768); int c=s.Capacity; return QueryFullProcessImageName(handle,0,s,ref c) ? s.ToString() : null; }
 /// <summary>
 /// Processes that don't match are disposed here; the caller owns the returned one.
 /// </summary>
 public static Process? Running(string exe) { foreach(var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))) { if(string.Equals(Image(p),exe,StringComparison.OrdinalIgnoreCase)) return p; p.Dispose(); } return null; }
 public static void Focus(Process p) { if(p.MainWindowHandle!=0) { ShowWindowAsync(p.MainWindowHandle,9); SetForegroundWindow(p.MainWindowHandle); } }
 /// <summary>
 /// The trailing separator stops a root such as C:\App from also matching a sibling such as
 /// C:\App2.
 /// </summary>
 public static bool Busy(string root,Role[] roles) { if(ChildJob.Active(root)) return true; string prefix=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))+Path.DirectorySeparatorChar; var names=roles.Select(x=>Path.GetFileNameWithoutExtension(x.EntryRelativePath)).ToHashSet(Paths.Names); names.Add("Keyence_QR_Bridge_WebPreview_x86");
  // When the image path can't be read, the process name is checked against role names; ProcessName
  // throws once a process has exited, so those are skipped.
  foreach(var p in Process.GetProcesses()) using(p) { string? image=Image(p); if(image?.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)==true) return true; if(image==null) { try { if(names.Contains(p.ProcessName)) return true; } catch(InvalidOperationException) { } } } return false; }
 /// <summary>
 /// Lock throws IOException when another handle already holds the first byte, which the handler
 /// below reports as the folder being in use.
 /// </summary>
 public static WorkSafety Acquire(string root,Role[] roles,bool viqr,bool uncertain){ var result=new WorkSafety(); try{ if(uncertain) throw new Fault("비정상 종료된 작업이 있습니다. 업무 복구 상태를 확인해 주세요.",409); if(viqr) foreach(var relative in new[]{".viqr_integrated.lock",".viqr_eva_ctrl.lock" }){ var stream=new FileStream(Paths.Under(root,relative),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.ReadWrite); result.locks.Add(stream); stream.Lock(0,1); }
  if(Directory.EnumerateFiles(root,"*.pending.json",SearchOption.TopDirectoryOnly).Any()) throw new Fault("미확정 발행이 남아 있습니다. 현재 프로그램에서 발행 결과를 확인해 주세요.",409); if(Busy(root,roles)) throw new Fault("실행 중인 역할 또는 작업자의 종료를 기다립니다.",409); return result; }catch(IOException){result.Dispose();throw new Fault("실행 중인 프로그램이 설치 폴더를 사용하고 있습니다.",409);}catch{result.Dispose();throw;} }
 public void Dispose(){ locks.ForEach(x=>x.Dispose()); locks.Clear(); } }
