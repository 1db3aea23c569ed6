/*
 * Manages one product installation under a root folder, keeping its state in a hidden work folder
 * inside that root. PrepareLayers checks downloaded zip layers against the manifest and the
 * approved transfer, builds the full file set in a temporary stage folder, and then moves it into
 * a cache snapshot named by the manifest hash; a delta snapshot can point to a base snapshot
 * through a .base.json file. Apply copies every file it will overwrite into a rollback folder,
 * writes a journal, and then replaces root files from the cache chain. RecoverLocked replays that
 * journal backwards after a failure or an interruption. Uninstall writes a removal marker first,
 * so an interrupted removal is finished by the next locked call.
 */
using System.IO.Compression;

namespace Zenvodor;

public sealed class Install
{
    public string Root { get; }
    public string Work { get; }
    /// <summary>
    /// Reads installed.json, then loads the manifest snapshot it names and fails if that file is
    /// missing or its bytes hash differently; null means no install is recorded.
    /// </summary>
    public Installed? Current
    {
        get
        {
            var index = Wire.Load<Installed>(Path.Combine(Work, "installed.json"));
            if (index is null) return null;
            var file = Snapshot(index.ManifestSha256)+".json";
            if (!File.Exists(file)) throw new Fault("현재 설치본의 명세가 없습니다. 복구가 필요합니다.", 422);
            var saved = File.ReadAllBytes(file);
            if (Wire.Hash(saved)!=index.ManifestSha256) throw new Fault("현재 설치본의 명세 해시가 다릅니다.", 422);
            return new Installed(Wire.Read<Manifest>(saved), index.ManifestSha256);
        }
    }
    /// <summary>
    /// While this file exists, an uninstall has started but not finished.
    /// </summary>
    string Removal=>Paths.Under(Work,"uninstall.json");
    /// <summary>
    /// Set when a journal or removal marker is left behind by an operation that did not finish;
    /// Recover only does work when this is true.
    /// </summary>
    public bool Interrupted=>File.Exists(Path.Combine(Work,"journal.json"))||File.Exists(Removal);

    public Install(string root)
    {
        Root=Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
        Work=Paths.Under(Root,".zenvodor-deployment");
        Directory.CreateDirectory(Work);
    }

    /// <summary>
    /// Only 64 lowercase hex characters are accepted, so the hash cannot add path separators;
    /// siblings &lt;sha&gt;.json and &lt;sha&gt;.base.json hold the manifest and the parent hash.
    /// </summary>
    public string Snapshot(string sha)
    {
        if (!System.Text.RegularExpressions.Regex.IsMatch(sha,"^[a-f0-9]{64}$"))
            throw new Fault("설치 명세 해시가 잘못되었습니다.", 422);
        return Paths.Under(Work,$"cache/{sha}");
    }
    /// <summary>
    /// Includes the hash of the install being replaced, so a later comparison fails if the current
    /// install changed after approval.
    /// </summary>
    public static Transfer Consent(Manifest m,string hash,Installed? current)=>new(
        m.CompanyId,m.ProductId,m.BuildNo,hash,current?.ManifestSha256);

    /// <summary>
    /// FileShare.None makes a second opener fail while this stream is open, which serializes every
    /// mutating operation across processes.
    /// </summary>
    public FileStream Lock()=>new(Paths.Under(Work,"product.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
    public bool Matches(string root,Entry e)
    {
        var file=Paths.Under(root,Paths.Managed(e.Path));
        return File.Exists(file)&&new FileInfo(file).Length==e.SizeBytes&&Wire.FileHash(file)==e.Sha256;
    }

    /// <summary>
    /// Needs the requested bytes plus a 16 MiB margin on the root's volume; for example, 100 MiB
    /// requested requires 116 MiB free.
    /// </summary>
    static void Space(string root,long bytes)
    {
        if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace<bytes+16*1024*1024)
            throw new Fault("설치 파일과 복구 사본을 보관할 공간이 부족합니다.", 422);
    }
    /// <summary>
    /// Follows .base.json links and returns the snapshot chain newest first; visited.Add returns
    /// false only when a hash repeats, and that case is reported as a cycle.
    /// </summary>
    List<string> CacheRoots(string hash)
    {
        var roots=new List<string>();
        for (var visited=new HashSet<string>();visited.Add(hash);)
        {
            var root=Snapshot(hash);
            roots.Add(root);
            var parent=Wire.Load<string?>(root+".base.json");
            if (parent is null) return roots;
            hash=parent;
        }
        throw new Fault("설치 캐시의 기준이 순환합니다.", 422);
    }

    /// <summary>
    /// The first root that holds the name wins, so a newer snapshot shadows older copies in its
    /// base chain.
    /// </summary>
    static string? CachedPath(IEnumerable<string> roots,string name)
    {
        foreach (var root in roots)
        {
            var path=Paths.Under(root,name);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    static bool SameFile(string? file,Entry e)=>file is not null&&File.Exists(file)&&
        new FileInfo(file).Length==e.SizeBytes&&Wire.FileHash(file)==e.Sha256;

    /// <summary>
    /// True only when the head snapshot's manifest copy exists and every managed file resolves
    /// somewhere in the chain with the right size and hash.
    /// </summary>
    public bool Cached(Installed installed)
    {
        var roots=CacheRoots(installed.ManifestSha256);
        return File.Exists(roots[0]+".json")&&installed.Manifest.ManagedFiles
            .All(e=>SameFile(CachedPath(roots,e.Path),e));
    }

    public Installed Prepare(byte[] manifestBytes,Transfer consent,Package package,string zipFile,
        CancellationToken cancel=default)
    {
        return PrepareLayers(manifestBytes,consent,[(package,zipFile)],cancel);
    }

    /// <summary>
    /// Layers are applied in order, and later entries replace earlier entries that have the same
    /// name.
    /// </summary>
    public Installed PrepareLayers(byte[] manifestBytes,Transfer consent,
        (Package Package,string File)[] layers,CancellationToken cancel=default)
    {
        // The lock is held for the whole preparation, so Current and the cache cannot change
        // underneath it.
        using var _=Lock();
        var m=Wire.Read<Manifest>(manifestBytes);
        var hash=Wire.Hash(manifestBytes);
        var current=Current;
        if (m.SchemaVersion!=1||consent!=Consent(m,hash,current)||layers.Length==0)
            throw new Fault("승인한 설치 계획이 변경되었습니다.", 422);
        // The first layer's kind picks the mode: a delta plan is built from the current build and
        // hash, and a full plan from neither.
        var incremental=layers[0].Package.Kind=="delta";
        var plan=Wire.TransferPlan(m,incremental?current?.Manifest.BuildNo:null,
            incremental?current?.ManifestSha256:null);
        // The layers must equal the signed plan exactly, in the same order.
        if (!layers.Select(x=>x.Package).SequenceEqual(plan))
            throw new Fault("서명된 패키지 순서가 다릅니다.", 422);
        Wire.CheckDraft(m.Detail);
        // Keys are managed paths compared with Paths.Names; duplicate paths make ToDictionary
        // throw.
        var files=m.ManagedFiles.ToDictionary(e=>Paths.Managed(e.Path),Paths.Names);
        if (files.Keys.Any(k=>Paths.ProductProtected(k,m.ProtectedPaths))||
            files.Count is > Packages.MaxFiles or 0||files.Values.Any(e=>e.SizeBytes<0)||
            files.Values.Sum(e=>e.SizeBytes)>Packages.MaxBytes)
            throw new Fault("설치 명세의 경로 또는 크기가 잘못되었습니다.", 422);
        if (current is not null&&(current.Manifest.CompanyId!=m.CompanyId||current.Manifest.ProductId!=m.ProductId||
            !Wire.Compatible(m.Detail.Compatibility,current.Manifest.Detail.Compatibility)))
            throw new Fault("기존 설치와 대상 데이터 형식이 다릅니다.", 422);
        var installed=new Installed(m,hash);
        // A complete snapshot is reused without opening any zip.
        if (Cached(installed)) return installed;
        // Delta layers only carry some files, so the installed files must still match the current
        // manifest to serve as the base.
        if (incremental&&(current is null||!current.Manifest.ManagedFiles.All(e=>Matches(Root,e))))
            throw new Fault("증분 기준 파일이 변경되었습니다.", 409);
        var baseRoots=incremental?CacheRoots(current!.ManifestSha256):[];
        var target=Snapshot(hash);
        var stage=Paths.Under(Work,$"stage-{Guid.NewGuid():N}");
        var archives=new List<ZipArchive>();
        Directory.CreateDirectory(stage);
        try
        {
            var entries=new Dictionary<string,ZipArchiveEntry>(Paths.Names);
            foreach (var (package,zipFile) in layers)
            {
                cancel.ThrowIfCancellationRequested();
                if (!File.Exists(zipFile)||new FileInfo(zipFile).Length!=package.SizeBytes||
                    Wire.FileHash(zipFile)!=package.Sha256)
                    throw new Fault("다운로드 파일의 해시 또는 크기가 다릅니다.", 422);
                var archive=ZipFile.OpenRead(zipFile);
                archives.Add(archive);
                foreach (var pair in Packages.Index(archive)) entries[pair.Key]=pair.Value;
            }
            // The check for files outside the manifest only applies when there is a single layer.
            if (layers.Length==1&&entries.Keys.Any(name=>!files.ContainsKey(name)))
                throw new Fault("패키지에 명세 밖의 파일이 있습니다.", 422);
            // For a delta, only files that the layers supply are counted, because other files come
            // from the base chain or the root.
            Space(Root,files.Values.Where(e=>!incremental||entries.ContainsKey(e.Path))
                .Sum(e=>e.SizeBytes));
            foreach (var e in files.Values)
            {
                cancel.ThrowIfCancellationRequested();
                // An unchanged delta file that already sits in the base cache is skipped; the new
                // snapshot's .base.json link lets CachedPath find it there.
                if (incremental&&!entries.ContainsKey(e.Path)&&SameFile(CachedPath(baseRoots,e.Path),e)) continue;
                var output=Paths.Under(stage,e.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                if (entries.TryGetValue(e.Path,out var entry))
                {
                    using var source=entry.Open();
                    using var destination=File.Create(output);
                    // Both the entry's declared length and the hash returned by CopyChecked must
                    // match the manifest entry.
                    if (entry.Length!=e.SizeBytes||Packages.CopyChecked(source,destination,e.SizeBytes)!=e.Sha256)
                        throw new Fault("설치 파일의 해시가 다릅니다.", 422);
                    destination.Flush(flushToDisk:true);
                }
                else if (incremental&&Matches(Root,e))
                {
                    // The root copy is only used after Matches has confirmed its size and hash.
                    File.Copy(Paths.Under(Root,e.Path),output);
                }
                else throw new Fault("완성 설치본에 파일이 누락되었습니다.", 422);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // A snapshot folder that failed Cached is moved aside under a unique name instead of
            // being reused.
            if (Directory.Exists(target)) Directory.Move(target,target+".invalid-"+Guid.NewGuid().ToString("N"));
            // The stage is moved in whole, so the target never holds a half-written extraction.
            Directory.Move(stage,target);
            if (incremental) Wire.WriteAtomic(target+".base.json",Wire.Bytes(current!.ManifestSha256));
            else File.Delete(target+".base.json");
            // The manifest copy is written last; Cached checks for it, so an interrupted prepare
            // never looks complete.
            Wire.WriteAtomic(target+".json",manifestBytes);
            return installed;
        }
        finally
        {
            // Runs on success, failure or cancel; after a successful move the stage folder is
            // already gone.
            foreach (var archive in archives) archive.Dispose();
            if (Directory.Exists(stage)) Directory.Delete(stage,true);
        }
    }

    public void Apply(Installed target,Transfer consent,Func<IDisposable> safety,Action<int>? afterFile=null)
    {
        using var _=Lock();
        using var guard=safety();
        // Any unfinished journal or removal is settled first, so Current reflects a consistent
        // state before consent is compared.
        RecoverLocked();
        var current=Current;
        if (consent!=Consent(target.Manifest,target.ManifestSha256,current))
            throw new Fault("동의 이후 설치 상태가 바뀌었습니다.", 422);
        var m=target.Manifest;
        if (current is not null&&(m.CompanyId!=current.Manifest.CompanyId||m.ProductId!=current.Manifest.ProductId||
            !Wire.Compatible(m.Detail.Compatibility,current.Manifest.Detail.Compatibility)))
            throw new Fault("제품 또는 데이터 호환 범위를 확인해 주세요.", 422);
        // Reads the snapshot chain that Replace takes its source files from.
        var source=CacheRoots(target.ManifestSha256);
        if (!Cached(target)) throw new Fault("준비한 파일을 다시 검증할 수 없습니다.", 422);
        var old=(current?.Manifest.ManagedFiles??[]).ToDictionary(e=>e.Path,Paths.Names);
        var next=m.ManagedFiles.ToDictionary(e=>e.Path,Paths.Names);
        var exes=m.Detail.Roles.Select(r=>r.EntryRelativePath).ToHashSet(Paths.Names);
        var changes=new List<Change>();
        long growth=0;
        // OrderBy puts role entry files (true) after all other files (false), so executables are
        // replaced last.
        foreach (var name in old.Keys.Union(next.Keys,Paths.Names).OrderBy(n=>exes.Contains(n)))
        {
            // Protected paths are never touched, and the new manifest may not install into them.
            if (Paths.ProductProtected(name,m.ProtectedPaths))
            {
                if (next.ContainsKey(name))
                    throw new Fault("현장 보존 경로에는 설치할 수 없습니다.", 422);
                continue;
            }
            if (next.TryGetValue(name,out var e)&&Matches(Root,e)) continue;
            var file=Paths.Under(Root,Paths.Managed(name));
            var existed=File.Exists(file);
            // A file that exists on disk but belongs to no previous manifest entry is refused
            // rather than overwritten.
            if (existed&&!old.ContainsKey(name))
                throw new Fault($"관리 대상으로 등록되지 않은 기존 파일과 충돌합니다. {name}", 422);
            // Existing files cost their current size for the backup, and new files cost their
            // incoming size; replacing a 5 MB file and adding a 3 MB file gives 8 MB.
            growth+=existed?new FileInfo(file).Length:e?.SizeBytes??0;
            changes.Add(new(name,existed));
        }
        // Needs room for backups of every replaced file, every added file, plus the largest new
        // file's temporary copy.
        Space(Root,growth+m.ManagedFiles.Max(e=>e.SizeBytes));
        var rollback=Paths.Under(Work,"rollback");
        // Backups left from an earlier run are discarded; recovery has already consumed any
        // journal that needed them.
        if (Directory.Exists(rollback)) Directory.Delete(rollback,true);
        Directory.CreateDirectory(rollback);
        // Backups are flushed before the journal exists, so every journal entry marked Existed has
        // a copy to restore.
        foreach (var c in changes.Where(c=>c.Existed))
            CopyDurable(Paths.Under(Root,c.Path),Paths.Under(rollback,c.Path));
        var journal=Path.Combine(Work,"journal.json");
        Wire.WriteAtomic(journal,Wire.Bytes(new Journal(current,target,[..changes])));
        try
        {
            var applied=0;
            foreach (var c in changes)
            {
                var dest=Paths.Under(Root,c.Path);
                if (next.ContainsKey(c.Path))
                    Replace(CachedPath(source,c.Path)??throw new Fault("준비 파일이 없습니다.", 422),dest);
                else File.Delete(dest);
                // afterFile receives the running count, from 1 to changes.Count.
                afterFile?.Invoke(++applied);
            }
            if (!next.Values.All(e=>Matches(Root,e)))
                throw new Fault("최종 설치 검증에 실패했습니다.", 422);
            // installed.json is written before the journal is deleted, so a stop between the two
            // still rolls back to the previous install.
            Wire.WriteAtomic(Path.Combine(Work,"installed.json"),Wire.Bytes(target));
            File.Delete(journal);
        }
        catch
        {
            // Undoes every change the journal lists, including files not yet replaced, and then
            // rethrows.
            RecoverLocked();
            throw;
        }
    }

    public void Recover(Func<IDisposable> safety)
    {
        using var _=Lock();
        // safety is only invoked when there is something to recover.
        if (!Interrupted) return;
        using var guard=safety();
        RecoverLocked();
    }

    public void Uninstall(int company,int productId,string approvedHash,Func<IDisposable> safety)
    {
        using var _=Lock();
        using var guard=safety();
        RecoverLocked();
        var current=Current??throw new Fault("이미 삭제된 패키지입니다.", 422);
        if (current.Manifest.CompanyId!=company||current.Manifest.ProductId!=productId||current.ManifestSha256!=approvedHash)
            throw new Fault("설치 버전이 바뀌었습니다. 다시 확인해 주세요.", 422);
        // The marker is written before any deletion, so a crash partway through is completed by
        // FinishRemoval.
        Wire.WriteAtomic(Removal,Wire.Bytes(current.ManifestSha256));
        FinishRemoval();
    }

    void FinishRemoval()
    {
        var expected=Wire.Load<string>(Removal);
        if (expected is null) return;
        var index=Paths.Under(Work,"installed.json");
        // If the index is already gone, an earlier attempt removed the files, and only the work
        // folders remain to clean.
        if (File.Exists(index))
        {
            var current=Current??throw new Fault("삭제할 설치 명세가 없습니다.", 422);
            if (current.ManifestSha256!=expected) throw new Fault("삭제 도중 설치 버전이 바뀌었습니다.", 422);
            foreach (var e in current.Manifest.ManagedFiles)
            {
                if (Paths.ProductProtected(e.Path,current.Manifest.ProtectedPaths)) continue;
                var file=Paths.Under(Root,Paths.Managed(e.Path));
                // Only files that still match the manifest are deleted; files changed on disk are
                // left in place.
                if (SameFile(file,e)) File.Delete(file);
            }
            // Directories are taken longest path first, and each is walked upward, deleting empty
            // folders until a missing or non-empty one stops the walk.
            foreach (var p in current.Manifest.ManagedFiles
                .Select(e=>Path.GetDirectoryName(e.Path.Replace('/',Path.DirectorySeparatorChar)))
                .Where(p=>!string.IsNullOrEmpty(p)).Distinct(Paths.Names).OrderByDescending(p=>p!.Length))
            {
                for (var relative=p;!string.IsNullOrEmpty(relative);relative=Path.GetDirectoryName(relative))
                {
                    var folder=Paths.Under(Root,Paths.Managed(relative.Replace(Path.DirectorySeparatorChar,'/')));
                    if (!Directory.Exists(folder)||Directory.EnumerateFileSystemEntries(folder).Any()) break;
                    Directory.Delete(folder);
                }
            }
            File.Delete(index);
        }
        foreach (var name in new[]{"cache","downloads","rollback"})
        {
            var directory=Paths.Under(Work,name);
            if (Directory.Exists(directory))
                new DirectoryInfo(directory).Delete(true);
        }
        // The marker is removed last, so any earlier failure leaves it for the next attempt.
        File.Delete(Removal);
    }

    /// <summary>
    /// Completes a pending removal first, then undoes journal changes in reverse order and restores
    /// the previous index.
    /// </summary>
    void RecoverLocked()
    {
        FinishRemoval();
        var journal=Path.Combine(Work,"journal.json");
        var saved=Wire.Load<Journal>(journal);
        if (saved is null) return;
        foreach (var c in saved.Changes.Reverse())
        {
            var dest=Paths.Under(Root,Paths.Managed(c.Path));
            // Files that existed are restored from rollback copies, and files the change added are
            // deleted.
            if (c.Existed) Replace(Paths.Under(Work,"rollback/"+c.Path),dest);
            else File.Delete(dest);
        }
        var index=Path.Combine(Work,"installed.json");
        if (saved.Previous is null) File.Delete(index);
        else Wire.WriteAtomic(index,Wire.Bytes(saved.Previous));
        File.Delete(journal);
    }

    static void CopyDurable(string from,string to)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        using var input=File.OpenRead(from);
        // CreateNew throws if the target already exists instead of overwriting it.
        using var output=new FileStream(to,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        input.CopyTo(output);
        output.Flush(flushToDisk:true);
    }

    /// <summary>
    /// Copies to a uniquely named temp file beside dest and then moves it over dest, so dest holds
    /// either the old or the new content in full; finally removes the temp file if the move did not
    /// happen.
    /// </summary>
    static void Replace(string from,string dest)
    {
        var temp=dest+".zenvodor-"+Guid.NewGuid().ToString("N");
        try
        {
            CopyDurable(from,temp);
            File.Move(temp,dest,overwrite:true);
        }
        finally { File.Delete(temp); }
    }
}
