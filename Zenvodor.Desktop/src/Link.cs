/*
 * Keeps one authenticated HTTPS connection to a deployment server and exposes the request helpers
 * built on it. The saved enrollment is DPAPI-encrypted in the home folder and is reloaded when the
 * object is constructed. Login talks to a field server with a throwaway client and only returns an
 * Enrollment. Set must then be called to validate it, persist it and swap in the shared client
 * that Send, Json and Download use. Clear and Forget drop that client, after which those helpers
 * throw until Set runs again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;

namespace Zenvodor.Desktop;

/// <summary>
/// Holds the active enrollment and the client built from it; both are replaced together in Set and
/// dropped together in Clear.
/// </summary>
public sealed class Link : IDisposable
{
    public string Home { get; }
    public Enrollment? Config { get; private set; }
    HttpClient? client;
    public Link(string home)
    {
        Home = home;
        Directory.CreateDirectory(home);
        string file = Path.Combine(home, "connection.dpapi");
        if (File.Exists(file))
        {
            // An expired saved enrollment is deleted rather than loaded. A valid one goes through
            // Set without re-saving, so a stored value that fails Set's checks makes this
            // constructor throw.
            Enrollment c = Wire.Read<Enrollment>(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser));
            if (c.ExpiresUtc <= DateTime.UtcNow) File.Delete(file); else Set(c, false);
        }
    }
    public void Set(Enrollment config, bool save = true)
    {
        // The address must be a bare HTTPS origin with no path, query, fragment or user info. The
        // deployment id must be non-empty, the public key pin must be exactly 64 hex characters,
        // and the token must be present.
        if (!Uri.TryCreate(config.Address, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.AbsolutePath != "/" || uri.Query != "" || uri.Fragment != "" || uri.UserInfo != "" || config.DeploymentId == Guid.Empty || !Regex.IsMatch(config.PublicKeyPin ?? "", "^[a-fA-F0-9]{64}$") || string.IsNullOrWhiteSpace(config.Token)) throw new Fault("HTTPS 서버 주소, 배포 ID, 서명키, 접속 토큰을 확인해 주세요.", 422);
        if (config.TlsPin != null && !Regex.IsMatch(config.TlsPin, "^[a-fA-F0-9]{64}$")) throw new Fault("TLS 인증서 지문이 잘못되었습니다.", 422);
        // The new client is built and, when asked, saved before the old client is disposed, so the
        // old client and Config stay in place if validation or saving throws.
        HttpClient next = Client(uri, config.TlsPin); next.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", config.Token);
        if (save) Wire.WriteAtomic(Path.Combine(Home, "connection.dpapi"), ProtectedData.Protect(Wire.Bytes(config), null, DataProtectionScope.CurrentUser));
        client?.Dispose(); client = next; Config = config;
    }
    /// <summary>
    /// Per-deployment data folder: Home, then the deployment id without dashes, then the lowercased
    /// pin, then the account id. With no account id the last segment is empty and the path ends at
    /// the pin folder.
    /// </summary>
    public string Space => Config == null ? throw new Fault("먼저 배포 서버에 연결해 주세요.", 422) : Path.Combine(Home, Config.DeploymentId.ToString("N"), Config.PublicKeyPin.ToLowerInvariant(), Config.AccountId?.ToString("N") ?? "");
    static HttpClient Client(Uri endpoint, string? tlsPin)
    {
        // Redirects are not followed, so requests stay on the configured origin.
        HttpClientHandler handler = new() { AllowAutoRedirect = false };
        if (tlsPin != null)
        {
            // With a TLS pin, chain errors are tolerated but every other policy error is rejected.
            // The request must target the configured authority, and Wire.Hash of the certificate's
            // raw bytes must equal the pin, ignoring case.
            handler.ServerCertificateCustomValidationCallback = (req, cert, _, errors) => cert != null
                && req.RequestUri?.Authority == endpoint.Authority
                && (errors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) == 0
                && string.Equals(Wire.Hash(cert.RawData), tlsPin, StringComparison.OrdinalIgnoreCase);
        }
        // The 15-minute timeout applies to every request on this client, including artifact
        // streams read by Download.
        return new(handler) { BaseAddress = endpoint, Timeout = TimeSpan.FromMinutes(15) };
    }
    /// <summary>
    /// A null TLS pin here leaves certificate checks to the default validation.
    /// </summary>
    public static FieldEndpoint DefaultField { get; } = new("https://deploy.fieldserver.example", LauncherFeed.FieldDeployment, "268764db026cbd02b14f02645b13bbc981fd17d0321fabd5f0805c1d3b679720", null);
    public async Task<Enrollment> Login(FieldEndpoint target, string username, string password, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(target.Address, UriKind.Absolute, out Uri? u) || u.Scheme != Uri.UriSchemeHttps || u.AbsolutePath != "/" || u.UserInfo != "" || u.Query != "" || u.Fragment != "") throw new Fault("현장 서버의 HTTPS 주소를 확인해 주세요.", 422);
        // The device seed is 32 random bytes, created once and kept DPAPI-protected. Its lowercase
        // hex form is sent as device_id on every login.
        string seed = Path.Combine(Home, "device.dpapi");
        if (!File.Exists(seed)) Wire.WriteAtomic(seed, ProtectedData.Protect(RandomNumberGenerator.GetBytes(32), null, DataProtectionScope.CurrentUser));
        byte[] identity = ProtectedData.Unprotect(File.ReadAllBytes(seed), null, DataProtectionScope.CurrentUser);
        using HttpClient http = Client(u, target.TlsPin);
        using ByteArrayContent content = Content(new { username, password, device_id = Convert.ToHexStringLower(identity) });
        // Only the raw byte array is wiped; the hex copy lives on inside the serialized request
        // body.
        CryptographicOperations.ZeroMemory(identity);
        using HttpResponseMessage response = await http.PostAsync("/v1/field/login", content, ct);
        // A 401 and a 429 get their own messages; any other failure reports its numeric status.
        // Each Fault carries that status code.
        if (!response.IsSuccessStatusCode) throw new Fault(response.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "아이디 또는 비밀번호를 확인해 주세요. 잠긴 계정은 15분 뒤 다시 시도해 주세요." : response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? "로그인 요청이 많습니다. 잠시 후 다시 시도해 주세요." : "현장 로그인 서버에 연결할 수 없습니다. HTTP " + (int)response.StatusCode, (int)response.StatusCode);
        JsonElement result = Wire.Read<JsonElement>(await response.Content.ReadAsByteArrayAsync(ct));
        Guid deployment = result.GetProperty("deployment_id").GetGuid();
        string? pin = result.GetProperty("public_key_pin").GetString();
        // A null expected deployment id or pin accepts whatever the server reports; a non-null one
        // must match it.
        if ((target.DeploymentId != null && target.DeploymentId != deployment) || (target.PublicKeyPin != null && !StringComparer.OrdinalIgnoreCase.Equals(target.PublicKeyPin, pin))) throw new Fault("현장 설치본에 등록된 배포 서버 신원과 다릅니다.", 422);
        return new(u.GetLeftPart(UriPartial.Authority), deployment, pin!, result.GetProperty("token").GetString()!, target.TlsPin, result.GetProperty("account_id").GetGuid(), username, result.GetProperty("expires_utc").GetDateTime());
    }
    public void Forget() { File.Delete(Path.Combine(Home, "connection.dpapi")); Clear(); }
    public async Task<HttpResponseMessage> Send(string method, string path, HttpContent? content = null, string? key = null, long? match = null, CancellationToken ct = default, Action<HttpRequestMessage>? headers = null)
    {
        if (client == null) throw new Fault("먼저 배포 서버에 연결해 주세요.", 422);
        // Only paths under /v1/ are allowed, and paths with "..", backslashes or percent-escapes
        // are rejected.
        if (!path.StartsWith("/v1/", StringComparison.Ordinal) || path.Contains("..") || path.Contains('\\') || path.Contains('%')) throw new Fault("허용되지 않는 API 경로입니다.", 422);
        using HttpRequestMessage r = new(new(method), path) { Content = content };
        if (key != null) r.Headers.Add("Idempotency-Key", key);
        // The version number is sent as a quoted entity tag, for example match 7 becomes "7".
        if (match != null) r.Headers.IfMatch.Add(new("\"" + match + "\""));
        headers?.Invoke(r);
        // Only headers are awaited, so the caller owns the returned response and must dispose it.
        HttpResponseMessage result = await client.SendAsync(r, HttpCompletionOption.ResponseHeadersRead, ct);
        // A 304 is returned to the caller as a success.
        if (result.IsSuccessStatusCode || result.StatusCode == System.Net.HttpStatusCode.NotModified) return result;
        // The server's "error" property becomes the message when the body is JSON that has it;
        // otherwise the generic message with the status code is kept.
        using (result) { string message = "배포 서버 요청에 실패했습니다. HTTP " + (int)result.StatusCode; try { JsonElement e = Wire.Read<JsonElement>(await result.Content.ReadAsByteArrayAsync(ct)); message = e.GetProperty("error").GetString() ?? message; } catch (JsonException) { } catch (KeyNotFoundException) { } throw new Fault(message, (int)result.StatusCode); }
    }
    public static ByteArrayContent Content(object o) => new(Wire.Bytes(o)) { Headers = { ContentType = new("application/json") } };
    public async Task<JsonElement> Json(string method, string path, object? body = null, string? key = null, long? match = null, CancellationToken ct = default)
    {
        using HttpResponseMessage result = await Send(method, path, body == null ? null : Content(body), key, match, ct);
        // An empty body, such as a 204, yields an empty JSON object instead of a parse error.
        byte[] b = await result.Content.ReadAsByteArrayAsync(ct); return b.Length == 0 ? JsonSerializer.SerializeToElement(new { }) : Wire.Read<JsonElement>(b);
    }
    public async Task Download(Package pkg, string dest, Action<long, long> progress, CancellationToken ct, long? targetBuild = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // A destination file with matching size and hash is reused, and progress reports it as
        // complete.
        if (File.Exists(dest) && new FileInfo(dest).Length == pkg.SizeBytes && await Task.Run(() => Wire.FileHash(dest), ct) == pkg.Sha256)
        { progress(pkg.SizeBytes, pkg.SizeBytes); return; }
        string tmp = dest + ".part"; long offset = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
        // A partial file at or beyond the expected size cannot be resumed, so it is discarded.
        if (offset >= pkg.SizeBytes) { File.Delete(tmp); offset = 0; }
        string query = targetBuild == null ? "" : "?for_build=" + targetBuild;
        using HttpResponseMessage res = await Send("GET", "/v1/artifacts/" + pkg.ArtifactId + query, null, null, null, ct, q =>
        { if (offset > 0) { q.Headers.Range = new RangeHeaderValue(offset, null); q.Headers.IfRange = new RangeConditionHeaderValue(new EntityTagHeaderValue("\"" + pkg.Sha256 + "\"")); } });
        // Any status other than 206 means a full body, so the partial file is overwritten from the
        // start.
        if (res.StatusCode != System.Net.HttpStatusCode.PartialContent) offset = 0;
        else if (res.Content.Headers.ContentRange?.From != offset) throw new Fault("재개 위치가 일치하지 않습니다.", 422);
        await using (Stream src = await res.Content.ReadAsStreamAsync(ct))
        using (FileStream output = new(tmp, offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None))
        {
            // Progress is reported at most about every 160 ms and always at the final byte.
            byte[] buffer = new byte[128 * 1024]; long total = offset; Stopwatch timer = Stopwatch.StartNew(); progress(total, pkg.SizeBytes);
            while (await src.ReadAsync(buffer, ct) is int read && read > 0)
            {
                // The download aborts as soon as the bytes received exceed the declared size.
                total += read; if (total > pkg.SizeBytes) throw new Fault("패키지 용량이 명세보다 큽니다.", 422);
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                if (total == pkg.SizeBytes || timer.ElapsedMilliseconds >= 160) { progress(total, pkg.SizeBytes); timer.Restart(); }
            }
            // Flushing to disk before verification keeps the hash check and the move working on
            // durable data.
            output.Flush(true);
        }
        // A final length or hash mismatch deletes the partial file, so the next attempt starts
        // fresh.
        if (new FileInfo(tmp).Length != pkg.SizeBytes || Wire.FileHash(tmp) != pkg.Sha256) { File.Delete(tmp); throw new Fault("패키지 해시 불일치로 다운로드를 중단했습니다.", 422); }
        File.Move(tmp, dest, true);
    }
    /// <summary>
    /// Dispose only releases the client, while Clear also forgets Config so every helper requires a
    /// new Set.
    /// </summary>
    public void Dispose() => client?.Dispose(); public void Clear() { client?.Dispose(); client = null; Config = null; }
}
