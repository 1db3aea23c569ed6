/*
 * Pulls the list of companies the client may see and each company's signed catalog, then verifies
 * and stores them. It also takes an approved install proposal through manifest retrieval, package
 * download and layer preparation before handing off to ApplyPending. Refresh updates the shared
 * catalogs map, Online, CanTest, clientId and Status. Approve consumes Proposal and records the
 * prepared step in State before saving.
 */
using System.Net.Http;

namespace Zenvodor.Desktop;

/// <summary>
/// The launcher's server side: signed catalogs and the approved download and preparation.
/// </summary>
public sealed partial class Launcher {
    public async Task Refresh(CancellationToken ct) {
        var config = link.Config;
        // Verify needs the configuration's pin and deployment id, so without a configuration
        // nothing is fetched.
        if (config == null) return;
        string directory = Path.Combine(link.Space, "catalogs");
        Access access;
        Dictionary<int, byte[]> signed = new();
        // All downloads finish before any catalog is verified or written, so a network failure
        // part way leaves the stored catalogs untouched. The filter below catches network errors
        // and timeouts, but a cancellation requested through ct is rethrown, because && binds
        // tighter than ||.
        try {
            using (var response = await link.Send("GET", "/v1/companies", ct: ct))
                access = Wire.Read<Access>(await response.Content.ReadAsByteArrayAsync(ct));
            foreach (int company in access.Companies) {
                using var response = await link.Send("GET", $"/v1/companies/{company}/catalog.p7m", ct: ct);
                signed[company] = await response.Content.ReadAsByteArrayAsync(ct);
            }
        } catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException && !ct.IsCancellationRequested) {
            // Offline, the catalogs Load verified stay in use.
            Online = false;
            Status = "오프라인 · 마지막으로 검증한 카탈로그를 사용합니다.";
            return;
        }
        foreach (var (company, data) in signed) {
            // The stored revision is the floor, so an older catalog can never replace a newer one.
            var catalog = Wire.Verify(data, config.PublicKeyPin, config.DeploymentId, company, Floor(company));
            Wire.WriteAtomic(Path.Combine(directory, company + ".p7m"), data);
            Wire.WriteAtomic(Path.Combine(directory, company + ".revision"), Wire.Bytes(catalog.Revision));
            catalogs[company] = catalog;
        }
        // Companies no longer in the access list drop out of the in-memory map. ToArray copies the
        // keys first, since removing entries while Except still enumerates the dictionary would
        // throw.
        foreach (int gone in catalogs.Keys.Except(access.Companies).ToArray()) catalogs.Remove(gone);
        Wire.WriteAtomic(Path.Combine(link.Space, "access.json"), Wire.Bytes(access));
        CanTest = access.CanTest;
        clientId = access.ClientId;
        Online = refreshed = true;
        Status = "서버 연결됨 · 카탈로그 " + catalogs.Count + "개";
    }

    // The offered build's manifest, from the install's cache or the server, checked against the signed hash.
    private async Task<byte[]> ReleaseData(Offer o, Install i, CancellationToken ct) {
        var c = o.Choice;
        // The cache file is named after the signed manifest hash, so one build never reads another
        // build's cached manifest.
        string cache = i.Snapshot(o.Build.ManifestSha256) + ".json";
        byte[] data;
        if (File.Exists(cache))
            data = await File.ReadAllBytesAsync(cache, ct);
        else {
            using var response = await link.Send("GET",
                $"/v1/companies/{c.CompanyId}/products/{c.ProductId}/builds/{o.Build.BuildNo}/release.json",
                ct: ct);
            data = await response.Content.ReadAsByteArrayAsync(ct);
        }
        // The hash is checked on both paths, so a corrupted cache file is refused just like a bad
        // download.
        if (Wire.Hash(data) != o.Build.ManifestSha256) throw new Fault("설치 명세가 서명된 해시와 다릅니다.", 422);
        return data;
    }

    public async Task Approve(CancellationToken ct) {
        var o = Proposal ?? throw new Fault("대기 중인 설치 안내가 없습니다.", 422);
        var i = InstallFor(o.Choice.CompanyId, o.Choice.ProductId);
        byte[] data = await ReleaseData(o, i, ct);
        var target = new Installed(Wire.Read<Manifest>(data), o.Build.ManifestSha256);
        // Consent is taken against the build currently installed, tying the preparation to that
        // starting point.
        var consent = Install.Consent(target.Manifest, target.ManifestSha256, i.Current);
        // When the install's cache already holds the target, downloading and layer preparation are
        // skipped entirely.
        if (!i.Cached(target)) {
            var plan = Wire.TransferPlan(target.Manifest, o.From, o.FromHash);
            var layers = new List<(Package, string)>();
            // Progress is cumulative over the plan. For example, with packages of 10 and 30 bytes
            // the total is 40, and 5 bytes into the second package the report is 15.
            long total = plan.Sum(p => p.SizeBytes), before = 0;
            foreach (var package in plan) {
                string file = Paths.Under(i.Work, "downloads/" + package.Sha256 + ".zip");
                await link.Download(package, file, (done, _) => notify("progress",
                    new { label = "다운로드 · " + o.Build.DisplayVersion, done = before + done, total }), ct, o.Build.BuildNo);
                before += package.SizeBytes;
                layers.Add((package, file));
            }
            notify("progress", new { label = "설치 파일 검증 중", done = 0, total = 0 });
            // Preparation runs on the thread pool, keeping this work off the caller's thread.
            await Task.Run(() => i.PrepareLayers(data, consent, [.. layers], ct), ct);
        }
        // The prepared step is recorded and saved, and the proposal cleared, before ApplyPending
        // runs.
        State.Prepared = new Pending(o, consent);
        Proposal = null;
        Save();
        log("설치 준비 완료 · " + o.Build.DisplayVersion + " #" + o.Build.BuildNo);
        await ApplyPending();
    }
}
