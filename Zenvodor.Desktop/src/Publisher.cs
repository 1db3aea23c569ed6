/*
 * Prepares a build package on local disk, uploads it to the admin API in checksummed chunks, and
 * clears the local copy once the server has verified it. Stage builds the package in a new folder
 * under the outgoing directory and records it in publish.json, so Restore can pick it up after the
 * process restarts. Upload reads that recorded candidate and writes a verified.json marker holding
 * the server's build number. Finish deletes local state only when that marker matches the build it
 * is given, so the order is Stage, Upload, Finish, with Restore run again after any restart.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenvodor.Desktop;

public sealed class Publisher(Link api, Action<string, object?> report)
{
  public PreparedBuild? Prepared { get; private set; }

  // Recover from process death.
  public void Restore()
  {
    // A missing workspace config means there is nothing to restore.
    Prepared = api.Config == null ? null : Wire.Load<PreparedBuild>(Path.Combine(api.Space, "publish.json"));
    // A record whose package file is gone cannot be uploaded, so it is dropped rather than kept as
    // the current candidate.
    if (Prepared != null && !File.Exists(Prepared.PackageFile)) Prepared = null;
  }

  // Remove local state only after the attempted build has been verified.
  public void Finish(int company, int product, long build)
  {
    var current = Prepared;
    // Any mismatch returns quietly and keeps the files, including when verified.json is absent or
    // holds a different build number.
    if (current == null || current.Company != company || current.Product != product
        || Wire.Load<long>(Path.Combine(current.Folder, "verified.json")) != build) return;
    var expected = Path.Combine(api.Space, "outgoing", current.Id.ToString("N"));
    // The folder comes from the persisted record, so it is compared with the path rebuilt from the
    // Id before anything is deleted.
    if (!Paths.Names.Equals(Path.GetFullPath(expected), Path.GetFullPath(current.Folder)))
      throw new Fault("임시 패키지의 위치가 다릅니다.", 422);
    // The record is removed before the package files, so a failure partway through leaves no
    // record pointing at half-deleted files.
    File.Delete(Path.Combine(api.Space, "publish.json"));
    Prepared = null;
    foreach (var name in new[] { "full.zip", "overlay.zip", "upload.json", "verified.json" })
      File.Delete(Paths.Under(expected, name));
    // The folder is removed only when empty, so any unexpected files in it are left alone.
    if (!Directory.EnumerateFileSystemEntries(expected).Any()) Directory.Delete(expected);
  }

  private static void NormalizeZip(string input, string output, Role[] roles,
    InstallerInput[] installers)
  {
    using var source = ZipFile.OpenRead(input);
    // The keys are the canonical entry paths that the archive is rewritten to.
    var complete = Packages.CompleteZip(source, roles);
    // Archives whose entries are already canonical are copied as they are.
    if (installers.Length == 0 && complete.All(entry => entry.Key == entry.Value.FullName))
      { File.Copy(input, output); return; }
    // Otherwise every entry is written again under its canonical path, and the installers are
    // added after the entries.
    using var target = ZipFile.Open(output, ZipArchiveMode.Create);
    foreach (var (path, entry) in complete)
      using (var stream = entry.Open())
      using (var part = target.CreateEntry(path, CompressionLevel.Fastest).Open())
        Packages.CopyChecked(stream, part, entry.Length);
    Prerequisites.Append(target, installers);
  }

  public async Task<PreparedBuild> Stage(string source, int c, int p, Draft draft,
    CancellationToken ct, bool overlay = false, InstallerInput[]? installers = null)
  {
    installers ??= Array.Empty<InstallerInput>();
    // An empty source means a dependency-only update, which is built from the base build's
    // manifest and therefore needs both installers and a base build number.
    if (source.Length == 0 && (installers.Length == 0 || draft.BaseBuildNo == null))
      throw new Fault("종속성 갱신에는 기준 빌드와 설치 파일이 필요합니다.", 422);
    if (overlay && installers.Length != 0)
      throw new Fault("종속성이 포함된 변경 ZIP을 선택하거나 종속성만 갱신해 주세요.", 422);
    Wire.CheckDraft(draft);
    draft = Wire.ForPackageReader(draft);
    var id = Guid.NewGuid();
    var folder = Path.Combine(api.Space, "outgoing", id.ToString("N"));
    Directory.CreateDirectory(folder);
    // The file name follows BaseBuildNo, matching PreparedBuild.PackageFile, because Overlay is
    // set below from the same BaseBuildNo test.
    var path = Path.Combine(folder, draft.BaseBuildNo == null ? "full.zip" : "overlay.zip");
    try
    {
      var roster = await api.Json("GET", $"/v1/admin/companies/{c}/products", null, null, null, ct);
      // Single throws if the product list holds no entry, or more than one, with this id.
      var rules = JsonSerializer.Deserialize<Product[]>(roster.GetProperty("products"), Wire.Json)!
        .Single(x => x.ProductId == p).ProtectedPaths ?? Array.Empty<string>();
      Manifest? basis = null;
      if (draft.BaseBuildNo is long baseline)
      {
        using var history = await api.Send("GET",
          $"/v1/admin/companies/{c}/products/{p}/builds/{baseline}/release.json", null, null, null, ct, null);
        basis = Wire.Read<Manifest>(await history.Content.ReadAsByteArrayAsync(ct));
        // The downloaded manifest must describe the requested company, product and build before it
        // is used as a base.
        if (basis.CompanyId != c || basis.ProductId != p || basis.BuildNo != baseline)
          throw new Fault("선택한 업체·제품의 기준 명세가 다릅니다.", 422);
      }
      var built = await Task.Run(() =>
      {
        int preservedCount = 0;
        var sample = new List<string>();
        int count;
        if (source.Length == 0)
        {
          // This replaces the captured draft with the base build's roles and compatibility, and
          // the PreparedBuild built below uses the replaced draft.
          draft = Wire.ForPackageReader(draft with
            { Roles = basis!.Detail.Roles, Compatibility = basis.Detail.Compatibility });
          count = Prerequisites.UpdateOnly(path, basis!, installers, rules);
        }
        else if (overlay)
        {
          if (draft.BaseBuildNo == null || !File.Exists(source))
            throw new Fault("변경 ZIP과 기준 빌드를 선택해 주세요.", 422);
          File.Copy(source, path);
          using var delta = ZipFile.OpenRead(path);
          var (updated, removed, proof) = Packages.Overlay(delta, rules);
          // An overlay with no proof skips this check, and one with a proof must name the hash of
          // the base build's managed files.
          if (proof != null
              && proof.BaseSha256 != Packages.FilesHash(basis!.ManagedFiles))
            throw new Fault("선택한 기준 빌드는 이 증분을 만든 원본과 다릅니다.", 422);
          // For example, 5 updated and 2 removed files give a count of 7.
          count = updated.Count + removed.Count;
        }
        else if (basis != null)
          count = Packages.CompareComplete(source, path, basis, draft.Roles, rules, ct,
            name => { preservedCount++; if (sample.Count < 12) sample.Add(name); },
            installers, true);
        else
        {
          if (Directory.Exists(source))
            Packages.PackFolder(source, path, draft.Roles, _ => ct.ThrowIfCancellationRequested(), rules,
              name => { preservedCount++; if (sample.Count < 12) sample.Add(name); }, installers);
          else NormalizeZip(source, path, draft.Roles, installers);
          var packaged = Packages.Inspect(path, draft.Roles);
          // A fresh package must not contain any product-protected path.
          if (packaged.Any(e => Paths.ProductProtected(e.Path, rules)))
            throw new Fault("제품 보존 파일이 ZIP에 포함되었습니다.", 422);
          count = packaged.Length;
        }
        ct.ThrowIfCancellationRequested();
        return new PreparedBuild(id, c, p, draft, folder, Wire.FileHash(path),
          new FileInfo(path).Length, count, draft.BaseBuildNo != null,
          preservedCount, sample.ToArray());
      }, ct);
      // The record is written only after the package is complete, so Restore never sees a
      // half-built candidate.
      Wire.WriteAtomic(Path.Combine(api.Space, "publish.json"), Wire.Bytes(built));
      return Prepared = built;
    }
    catch { Directory.Delete(folder, true); throw; }
  }

  public async Task<long> Upload(CancellationToken ct)
  {
    var item = Prepared ?? throw new Fault("먼저 실행 폴더를 검증해 주세요.", 422);
    var path = item.PackageFile;
    // Prevent a stale candidate from being uploaded after its content changes.
    if (Wire.FileHash(path) != item.Sha256) throw new Fault("준비된 패키지가 변경되었습니다.", 422);
    var root = $"/v1/admin/companies/{item.Company}/products/{item.Product}/builds";
    // The prepared Id goes with the create call, so every retry for this candidate sends the same
    // value.
    var created = await api.Json("POST", root, item.Detail, item.Id.ToString(), null, ct);
    long build = created.GetProperty("build_no").GetInt64();
    var marker = Path.Combine(item.Folder, "verified.json");
    // Once this build number is verified, a later call only repeats the create request and
    // returns.
    if (Wire.Load<long>(marker) == build) return build; // step cache: no duplicate upload
    var idFile = Path.Combine(item.Folder, "upload.json");
    // The upload id is saved before the session is opened, so a retry after a crash reuses the
    // same session id.
    Guid uploadId = Wire.Load<Guid>(idFile);
    if (uploadId == Guid.Empty)
    {
      uploadId = Guid.NewGuid();
      Wire.WriteAtomic(idFile, Wire.Bytes(uploadId));
    }
    var opened = await api.Json("POST", $"{root}/{build}/upload-sessions",
      new { kind = item.Overlay ? "overlay" : "full", expected_base_no = item.Overlay ? item.Detail.BaseBuildNo : null,
            total_size = item.Size, total_sha256 = item.Sha256 }, uploadId.ToString(), null, ct);
    // The buffer size comes from the server's chunk size.
    int size = opened.GetProperty("chunk_size").GetInt32();
    using var input = File.OpenRead(path);
    var buf = new byte[size];
    for (int part = 0; ; )
    {
      // Passing false lets the final read return fewer bytes at the end of the file, and zero
      // bytes ends the loop.
      int n = await input.ReadAtLeastAsync(buf, size, false, ct);
      if (n == 0) break;
      var hash = Convert.ToHexString(SHA256.HashData(buf.AsSpan(0, n))).ToLowerInvariant();
      using var chunk = new ByteArrayContent(buf, 0, n);
      // For a 10-byte file with 4-byte chunks, the ranges are 0-3, 4-7 and 8-9, each sent with a
      // total of 10.
      chunk.Headers.ContentRange = new(input.Position - n, input.Position - 1, item.Size);
      using var reply = await api.Send("PUT", $"/v1/admin/upload-sessions/{uploadId}/chunks/{part++}",
        chunk, null, null, ct, h => h.Headers.Add("X-Chunk-SHA256", hash));
      report("progress", new { phase = "서버 업로드", indeterminate = false,
                               completed = input.Position, total = item.Size });
    }
    await api.Json("POST", $"/v1/admin/upload-sessions/{uploadId}/complete", new { }, null, null, ct);
    // The zeroed progress report clears the upload bar before verification starts.
    report("progress", new { phase = "", completed = 0, total = 0 });
    var done = await api.Json("POST", $"{root}/{build}/verify", new { upload_id = uploadId }, null, null, ct);
    var state = done.GetProperty("state").GetString();
    if (state is not ("verified" or "published"))
      throw new Fault("서버 검증이 완료되지 않았습니다.", 422);
    // The marker is written only after the server reports verified or published, and Finish needs
    // this marker before it will delete anything.
    Wire.WriteAtomic(marker, Wire.Bytes(build));
    return build;
  }
}

public record PreparedBuild(Guid Id, int Company, int Product, Draft Detail, string Folder,
                            string Sha256, long Size, int Count, bool Overlay = false,
                            int PreservedCount = 0, string[]? PreservedPaths = null)
{
  /// <summary>
  /// The file name depends on Overlay, and Stage names the file the same way from BaseBuildNo.
  /// </summary>
  public string PackageFile => Path.Combine(Folder, Overlay ? "overlay.zip" : "full.zip");
}
