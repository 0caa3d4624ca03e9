using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using TalroLin.Contracts;

namespace TalroLin.Agent.Services;

/// <summary>
/// Thin client for the TalroLin agent endpoints. Kept free of any UI types so the
/// event pickers, settings and upload worker all share one implementation.
/// </summary>
public class TalroLinApi
{
    // Bound every non-upload call so a wedged route fails fast instead of hanging the UI.
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _http;

    public TalroLinApi(HttpClient http)
    {
        _http = http;
        BaseUrl = DefaultBaseUrl;
    }

    /// <summary>Production host, overridable with the TALROLIN_SERVER environment variable.</summary>
    public static string DefaultBaseUrl
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable("TALROLIN_SERVER");
            // A trailing slash is trimmed because every path is appended as "/api/...", which
            // would give a double slash.
            return string.IsNullOrEmpty(overridden) ? "https://www.talrolin.com" : overridden.TrimEnd('/');
        }
    }

    public string? Token { get; set; }
    public string BaseUrl { get; set; }

    /// <summary>
    /// Raised when the server answers 401 or 403 to an endpoint this device has signed in to. That
    /// means the device was unpaired or revoked, and every request after it will fail just the same.
    /// The app listens to this and unpairs instead of retrying forever.
    /// </summary>
    public event Action<string>? Unauthorized;

    public async Task<(PairResponse? Response, string? Error)> PairAsync(string code, string deviceName, CancellationToken ct = default)
    {
        try
        {
            // No Authorized() here: pairing is how the device gets its token, so it also bypasses
            // the Unauthorized event.
            var response = await _http.PostAsJsonAsync($"{BaseUrl}/api/agent/pair", new PairRequest(code, deviceName), ct);
            if (!response.IsSuccessStatusCode)
            {
                // A rejected code is explained in plain text the UI can show as-is.
                // A 404 is the one exception: it means nothing answered at the address at
                // all, which is a URL problem, not a code problem.
                return (null, PairFailureMessage(response.StatusCode));
            }

            var paired = await response.Content.ReadFromJsonAsync<PairResponse>(ct);
            return paired is null
                ? (null, "The server answered with something unexpected. Check that the URL points at TalroLin.")
                : (paired, null);
        }
        catch (HttpRequestException ex)
        {
            return (null, $"Could not reach the server at {BaseUrl}. Check the URL and your connection. ({ex.Message})");
        }
        catch (TaskCanceledException)
        {
            // The HttpClient timeout shows up as TaskCanceledException, so a slow server lands
            // here too, and so does caller cancellation.
            return (null, $"The server at {BaseUrl} took too long to answer. Check the URL and your connection.");
        }
        catch (System.Text.Json.JsonException)
        {
            return (null, $"The server answered with something unexpected. Check that the URL points at TalroLin.");
        }
    }

    /// <summary>
    /// 401 and 403 here mean the code was refused, not that the device was revoked, so they map to
    /// the rejected-code message.
    /// </summary>
    private static string PairFailureMessage(HttpStatusCode status) => status switch
    {
        HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Gone =>
            $"The server rejected that code. It may be expired or already used; mint a fresh one from Settings on the website. ({(int)status})",
        HttpStatusCode.NotFound =>
            $"Nothing answered at that address. Check that the URL points at TalroLin. ({(int)status})",
        HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError =>
            $"The server had a problem answering. Try again in a moment. ({(int)status})",
        _ => $"Pairing failed with an unexpected answer from the server. ({(int)status})"
    };

    public async Task<bool> PingAsync(CancellationToken ct = default) =>
        await GetAsync<object>("/api/agent/ping", ct) is not null;

    public async Task<DashboardDto?> GetDashboardAsync(CancellationToken ct = default) =>
        await GetAsync<DashboardDto>("/api/agent/dashboard", ct);

    public async Task<IReadOnlyList<EventDto>> GetEventsAsync(CancellationToken ct = default) =>
        await GetAsync<List<EventDto>>("/api/agent/events", ct) ?? [];

    /// <summary>Creates a live event (or reuses an open one with the same name for the same date).</summary>
    public async Task<EventDto?> CreateEventAsync(CreateEventRequest request, CancellationToken ct = default)
    {
        try
        {
            using var req = Authorized(HttpMethod.Post, "/api/agent/events");
            req.Content = JsonContent.Create(request);
            var response = await _http.SendAsync(req, ct);
            // Any failure, including a 401, gives null and does not raise Unauthorized, since only
            // GetAsync reports that.
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<EventDto>(ct) : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> SetStatusAsync(Guid eventId, string status, CancellationToken ct = default)
    {
        try
        {
            // The status is put into the query string exactly as given, without escaping.
            using var req = Authorized(HttpMethod.Post, $"/api/agent/events/{eventId}/status?status={status}");
            var response = await _http.SendAsync(req, ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<IReadOnlyList<PhotoDto>> GetPhotosAsync(Guid eventId, CancellationToken ct = default) =>
        await GetAsync<List<PhotoDto>>($"/api/agent/events/{eventId}/photos", ct) ?? [];

    public async Task<IReadOnlyList<GuestDto>> GetGuestsAsync(Guid eventId, CancellationToken ct = default) =>
        await GetAsync<List<GuestDto>>($"/api/agent/events/{eventId}/guests", ct) ?? [];

    /// <summary>Raw thumbnail bytes (JPEG) from the server. Null on any failure so the UI can show a placeholder.</summary>
    public async Task<byte[]?> GetThumbAsync(Guid photoId, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Thumbnails get the same short bound as the other reads, since they go through the
            // long-timeout client.
            cts.CancelAfter(ReadTimeout);
            using var req = Authorized(HttpMethod.Get, $"/api/agent/photos/{photoId}/thumb");
            var response = await _http.SendAsync(req, cts.Token);
            return response.IsSuccessStatusCode ? await response.Content.ReadAsByteArrayAsync(cts.Token) : null;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> DeletePhotoAsync(Guid photoId, CancellationToken ct = default)
    {
        try
        {
            using var req = Authorized(HttpMethod.Delete, $"/api/agent/photos/{photoId}");
            var response = await _http.SendAsync(req, ct);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Bulk-deletes a batch of photos in one call. Returns the server-reported deleted count or
    /// -1 on any network/permission failure, so the UI can distinguish "nothing deleted" from
    /// "request never landed".
    /// </summary>
    public async Task<int> DeletePhotosAsync(IReadOnlyList<Guid> photoIds, CancellationToken ct = default)
    {
        if (photoIds.Count == 0)
        {
            return 0;
        }
        try
        {
            using var req = Authorized(HttpMethod.Post, "/api/agent/photos/delete");
            req.Content = JsonContent.Create(new DeletePhotosRequest(photoIds));
            var response = await _http.SendAsync(req, ct);
            if (!response.IsSuccessStatusCode)
            {
                return -1;
            }
            var body = await response.Content.ReadFromJsonAsync<DeletePhotosResponse>(ct);
            // A success with no body also gives -1, so 0 only ever means the server said nothing
            // was deleted or the list was empty.
            return body?.Deleted ?? -1;
        }
        catch
        {
            return -1;
        }
    }

    /// <summary>
    /// Uploads one photo. Throws <see cref="TransientUploadException"/> for failures worth retrying
    /// (network error, timeout, server 5xx) and <see cref="PermanentUploadException"/> for a
    /// definite rejection (4xx validation failure, plan limit) that no amount of retrying fixes.
    /// </summary>
    public async Task<UploadResponse> UploadAsync(Guid eventId, string filePath, string contentHash, CancellationToken ct = default)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            // Share flags let the camera software keep writing, renaming or deleting the file
            // while it is read, so an open handle here does not block it.
            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 128 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var file = new StreamContent(fs);
            file.Headers.ContentType = new MediaTypeHeaderValue(GuessContentType(filePath));
            content.Add(file, "file", Path.GetFileName(filePath));
            content.Add(new StringContent(contentHash), "contentHash");

            using var req = Authorized(HttpMethod.Post, $"/api/agent/events/{eventId}/photos");
            req.Content = content;
            var response = await _http.SendAsync(req, ct);

            if (response.IsSuccessStatusCode)
            {
                var result = await response.Content.ReadFromJsonAsync<UploadResponse>(ct);
                // A 2xx with an empty body is treated as permanent so the same file is not
                // uploaded over and over.
                return result ?? throw new PermanentUploadException("Empty response from server");
            }

            // 401/403: the device is no longer accepted. Not a property of this one file, so the
            // worker must stop the whole queue rather than retrying it.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                throw new UnauthorizedUploadException($"the server no longer accepts this device ({(int)response.StatusCode})");
            }
            // 408/429/5xx are "try again later" conditions; anything else means retrying the
            // same file will produce the same 4xx, so it would wedge the queue forever.
            if (response.StatusCode is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests
                || response.StatusCode >= HttpStatusCode.InternalServerError)
            {
                throw new TransientUploadException($"Server said {(int)response.StatusCode}");
            }
            throw new PermanentUploadException($"Server rejected the file ({(int)response.StatusCode})");
        }
        catch (HttpRequestException ex)
        {
            throw new TransientUploadException(ex.Message);
        }
        catch (IOException ex)
        {
            throw new TransientUploadException(ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TransientUploadException("Timed out");
        }
    }

    private async Task<T?> GetAsync<T>(string path, CancellationToken ct)
    {
        try
        {
            // These are bounded reads: needing longer than the read timeout is a signal that the
            // route is wedged, not that the response is big.
            // Uploads deliberately do not go through here; they may be large and keep the default.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(ReadTimeout);
            using var req = Authorized(HttpMethod.Get, path);
            var response = await _http.SendAsync(req, cts.Token);
            // Checked before the success test so a revoked device is reported instead of being
            // treated as just no data.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                // Report it, but keep the original return contract: callers treat null as
                // "no data right now" everywhere else, and the UI must not see a thrown exception.
                if (!string.IsNullOrWhiteSpace(Token))
                {
                    Unauthorized?.Invoke($"the server no longer accepts this device ({(int)response.StatusCode})");
                }
                return default;
            }
            return response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<T>(cts.Token) : default;
        }
        catch
        {
            // Any failure, the timeout included, becomes default, so callers cannot tell an outage
            // from an empty answer.
            return default;
        }
    }

    private HttpRequestMessage Authorized(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, BaseUrl + path);
        // With no token the request goes out without credentials, and the server's 401 is then
        // handled by the status checks.
        if (!string.IsNullOrWhiteSpace(Token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        return req;
    }

    private static string GuessContentType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".png" => "image/png",
            ".webp" => "image/webp",
            ".heic" or ".heif" => "image/heic",
            ".tif" or ".tiff" => "image/tiff",
            _ => "application/octet-stream"
        };
}

/// <summary>A failure that may succeed on another attempt: offline, timeout, or a 5xx answer.</summary>
public class TransientUploadException(string message) : Exception(message);

/// <summary>A definite rejection. The same file is guaranteed to fail the same way, so retrying only wedges the queue.</summary>
public class PermanentUploadException(string message) : Exception(message);

/// <summary>The device is no longer authorized. Every remaining upload would fail identically, so the worker parks instead of retrying.</summary>
public class UnauthorizedUploadException(string message) : Exception(message);
