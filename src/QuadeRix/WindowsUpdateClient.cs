/*
 * Checks for and downloads Windows installer updates over HTTPS, with bounded reads and layered
 * verification. CheckAsync fetches a manifest of at most 64 KiB and passes its UTF-8 text, the
 * channel and the current version to the manifest verifier, which produces the check result.
 * StageAsync takes the resulting update info, streams the installer into a ".partial" file while
 * hashing it, and renames it into place only after the size and SHA-256 match. VerifyStagedFile
 * then re-reads the final file and, when the update demands it, checks the Authenticode signer.
 * Network and file errors are turned into result objects with an error class rather than thrown.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace QuadeRix;

public sealed class WindowsUpdateClient
{
    private readonly HttpClient _httpClient;
    private readonly WindowsUpdateManifestVerifier _manifestVerifier;
    private readonly IInstallerAuthenticodeVerifier _authenticodeVerifier;

    /// <summary>
    /// Each dependency can be injected. The default HttpClient does not follow redirects.
    /// </summary>
    public WindowsUpdateClient(
        HttpClient? httpClient = null,
        WindowsUpdateManifestVerifier? manifestVerifier = null,
        IInstallerAuthenticodeVerifier? authenticodeVerifier = null)
    {
        _httpClient = httpClient ?? CreateHttpClient();
        _manifestVerifier = manifestVerifier ?? new WindowsUpdateManifestVerifier();
        _authenticodeVerifier = authenticodeVerifier ?? new WindowsAuthenticodeVerifier();
    }

    public async Task<UpdateCheckResult> CheckAsync(
        Uri manifestUri,
        UpdateChannel channel,
        string currentVersion,
        CancellationToken cancellationToken)
    {
        // Rejects relative, non-HTTPS or credential-bearing URLs before any request is made.
        if (!IsSafeHttpsUri(manifestUri))
        {
            return UpdateCheckResult.Rejected("manifest_url_invalid", "Update manifest URL is invalid.");
        }

        try
        {
            // ResponseHeadersRead returns once the headers arrive, so size limits can be enforced
            // before the body is buffered.
            using var response = await _httpClient.GetAsync(manifestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // With the default client, a redirect arrives as a 3xx status and ends here as
            // Unavailable.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                return UpdateCheckResult.Unavailable("manifest_http_failed", "Update service is unavailable.");
            }

            // This matters for an injected client that follows redirects: the final URI must still
            // pass the HTTPS check.
            if (!IsSafeHttpsUri(response.RequestMessage?.RequestUri))
            {
                return UpdateCheckResult.Rejected("manifest_redirect_rejected", "Update manifest redirect is not trusted.");
            }

            // A declared length over 64 KiB is rejected up front. A missing header passes here and
            // is caught by ReadBoundedAsync instead, whose IOException becomes
            // manifest_fetch_failed.
            if (response.Content.Headers.ContentLength is > 65536)
            {
                return UpdateCheckResult.Rejected("manifest_size_invalid", "Update manifest is too large.");
            }

            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            var payload = await ReadBoundedAsync(stream, 65536, cancellationToken);
            return _manifestVerifier.Verify(Encoding.UTF8.GetString(payload), channel, currentVersion);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            return UpdateCheckResult.Unavailable("manifest_fetch_failed", "Could not check for updates.");
        }
    }

    public async Task<UpdateStageResult> StageAsync(
        WindowsUpdateInfo update,
        string stageRoot,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(stageRoot);
        // The staged file is named after the last segment of the installer URL path, e.g.
        // ".../Setup-1.2.msi" gives "<stageRoot>/Setup-1.2.msi".
        var finalPath = Path.Combine(stageRoot, Path.GetFileName(update.InstallerUri.LocalPath));
        var partialPath = finalPath + ".partial";

        try
        {
            using var response = await _httpClient.GetAsync(update.InstallerUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            // The declared Content-Length must equal the expected size exactly, so a response
            // without the header has a null length and is refused. The URI that produced the
            // response must also pass the HTTPS check.
            if (response.StatusCode != HttpStatusCode.OK ||
                response.Content.Headers.ContentLength != update.InstallerSize ||
                !IsSafeHttpsUri(response.RequestMessage?.RequestUri))
            {
                return new UpdateStageResult(false, "Update installer response is invalid.", "installer_response_invalid", null);
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var destination = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long total = 0;
            // Hashing while writing avoids a second pass over the partial file.
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            while (true)
            {
                var bytesRead = await source.ReadAsync(buffer, cancellationToken);
                if (bytesRead == 0)
                {
                    break;
                }

                total += bytesRead;
                // Guards against a body longer than its header promised. With an expected size of
                // 1000, a stream that reaches 1001 bytes aborts and the partial file is removed.
                if (total > update.InstallerSize)
                {
                    // The handle must be closed before the file can be deleted. The later
                    // await-using dispose on an already disposed stream is harmless.
                    await destination.DisposeAsync();
                    TryDelete(partialPath);
                    return new UpdateStageResult(false, "Update installer exceeded the expected size.", "installer_size_exceeded", null);
                }

                hash.AppendData(buffer.AsSpan(0, bytesRead));
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
            }

            await destination.DisposeAsync();

            // Convert.ToHexString yields uppercase, so the comparison ignores case. A body shorter
            // than expected also fails here.
            if (total != update.InstallerSize ||
                !Convert.ToHexString(hash.GetHashAndReset()).Equals(update.InstallerSha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(partialPath);
                return new UpdateStageResult(false, "Update installer failed verification.", "installer_verify_failed", null);
            }

            // An already-staged file that still passes every check is kept and the new download is
            // discarded. An invalid one is deleted and replaced.
            if (File.Exists(finalPath))
            {
                var existing = VerifyStagedFile(finalPath, update);
                if (existing.Ok)
                {
                    TryDelete(partialPath);
                    return existing;
                }

                TryDelete(finalPath);
            }

            File.Move(partialPath, finalPath, true);
            // The moved file is verified again from disk, which also adds the Authenticode check
            // that the download loop does not do.
            return VerifyStagedFile(finalPath, update);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or UnauthorizedAccessException)
        {
            TryDelete(partialPath);
            // OperationCanceledException also covers the TaskCanceledException that HttpClient
            // throws, so both map to download_cancelled.
            var message = ex is OperationCanceledException ? "Update download was cancelled." : "Could not download update.";
            var errorClass = ex is OperationCanceledException ? "download_cancelled" : "installer_download_failed";
            return new UpdateStageResult(false, message, errorClass, null);
        }
    }

    public UpdateStageResult VerifyStagedFile(string path, WindowsUpdateInfo update)
    {
        try
        {
            // Checks run cheapest first: existence and length, then a full SHA-256 read, then the
            // signature.
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != update.InstallerSize)
            {
                return new UpdateStageResult(false, "Staged update size is invalid.", "installer_size_mismatch", null);
            }

            using var stream = info.OpenRead();
            if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(update.InstallerSha256, StringComparison.OrdinalIgnoreCase))
            {
                return new UpdateStageResult(false, "Staged update hash is invalid.", "installer_hash_mismatch", null);
            }

            var authenticode = VerifyAuthenticode(path, update);
            return authenticode.Ok
                ? new UpdateStageResult(true, "Staged update is verified.", null, path)
                : authenticode;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new UpdateStageResult(false, "Staged update could not be verified.", "installer_verify_failed", null);
        }
    }

    private UpdateStageResult VerifyAuthenticode(string path, WindowsUpdateInfo update)
    {
        // Whether the signature check is skipped depends only on the update's AuthenticodeRequired
        // flag.
        if (!update.AuthenticodeRequired)
        {
            return new UpdateStageResult(true, "Signed manifest allows a preview installer.", null, path);
        }

        var verification = _authenticodeVerifier.Verify(path);
        // An empty signer pin accepts any valid signature. With a pin set, a missing signer hash
        // counts as a mismatch.
        var signerMatches = string.IsNullOrWhiteSpace(update.InstallerSignerSha256) ||
                            (verification.SignerSha256?.Equals(update.InstallerSignerSha256, StringComparison.OrdinalIgnoreCase) ?? false);
        if (!verification.Valid || !signerMatches)
        {
            return new UpdateStageResult(false, "Update Authenticode signature is not trusted.", "installer_authenticode_invalid", null);
        }

        return new UpdateStageResult(true, "Authenticode signature is valid.", null, path);
    }

    private static async Task<byte[]> ReadBoundedAsync(Stream stream, int maximumBytes, CancellationToken cancellationToken)
    {
        using var memory = new MemoryStream();
        var buffer = new byte[8192];
        while (true)
        {
            var bytesRead = await stream.ReadAsync(buffer, cancellationToken);
            if (bytesRead == 0)
            {
                return memory.ToArray();
            }

            // The limit is checked before writing, so exactly maximumBytes is accepted and one
            // more byte throws; with 65536, a 65536-byte body passes and a 65537-byte body fails.
            if (memory.Length + bytesRead > maximumBytes)
            {
                throw new IOException("Response exceeded the configured limit.");
            }

            await memory.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
        }
    }

    /// <summary>
    /// When requireMsi is set, the path must also end in ".msi", without regard to case.
    /// </summary>
    private static bool IsSafeHttpsUri(Uri? uri, bool requireMsi = false)
    {
        return uri is not null &&
               uri.IsAbsoluteUri &&
               uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
               string.IsNullOrEmpty(uri.UserInfo) &&
               (!requireMsi || uri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsSha256(string? value)
    {
        // True only for exactly 64 hex characters of either case. Null gives false because
        // null?.Length is not 64.
        return value?.Length == 64 && value.All(Uri.IsHexDigit);
    }

    private static HttpClient CreateHttpClient()
    {
        // Redirects are not followed, so each response comes from the URL that was requested.
        // Requests time out after 45 seconds.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) };
    }

    /// <summary>
    /// Best-effort cleanup: locked or protected files are left in place, and a missing file is not
    /// an error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
