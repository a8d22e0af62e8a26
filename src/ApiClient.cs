/*
 * Sends all of the launcher's backend and GIF traffic through one disposable client that holds two
 * HttpClient instances. Plain actions go to the configured API URL as URL-encoded forms through
 * PostAsync. Attachments, voice clips, avatars and banners are built as multipart forms and sent
 * by PostUploadAsync to media_api.php, next to that URL, on a client with a longer timeout.
 * Backend replies pass through RequireJsonAsync, which turns bad or unsuccessful replies into
 * exceptions. GIF search fetches the GIPHY key once from gif_api.php, keeps results on disk for
 * six hours, and sending a GIF then pings GIPHY's analytics link.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenvaTra;

/// <summary>
/// Owns both HttpClient instances and their handlers, so Dispose must be called once when the
/// client is no longer needed.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Short 12-second client for form actions, GIPHY search and analytics pings; redirects are
    /// off, so a 3xx reply reaches RequireJsonAsync as-is and usually fails there as invalid JSON
    /// with its status code.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Used only by PostUploadAsync, with a three-minute timeout so large multipart bodies can
    /// finish.
    /// </summary>
    private readonly HttpClient _uploadHttp;
    private readonly LauncherSettings _settings;
    /// <summary>
    /// Blank until EnsureGiphyConfigurationAsync stores a key; a non-blank value means the config
    /// request is skipped on later searches by this instance.
    /// </summary>
    private string _giphyKey = "";
    /// <summary>
    /// Used until the config reply arrives, and also the fallback when that reply has no string
    /// rating.
    /// </summary>
    private string _giphyRating = "pg-13";
    public ApiClient(LauncherSettings settings)
    {
        if (!Uri.TryCreate(settings.ApiUrl, UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttps && (endpoint.Scheme != Uri.UriSchemeHttp || !endpoint.IsLoopback) ||
            endpoint.UserInfo.Length != 0 || endpoint.Fragment.Length != 0)
        {
            throw new InvalidOperationException("The API service URL must use HTTPS (HTTP is allowed only for local development).");
        }
        _settings = settings;
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromSeconds(12)
        };
        _uploadHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(3)
        };
        // Default headers are per client, so both clients set the same User-Agent and Accept
        // values.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        _uploadHttp.DefaultRequestHeaders.UserAgent.ParseAdd(AppInfo.UserAgent);
        _uploadHttp.DefaultRequestHeaders.Accept.ParseAdd("application/json");
    }
    /// <summary>
    /// Despite the name this is a POST through PostAsync; a null dictionary is replaced by an empty
    /// one so only action and device_id are sent.
    /// </summary>
    public async Task<JsonDocument> GetAsync(string action,
        IReadOnlyDictionary<string, string>? values = null,
        CancellationToken token = default) =>
        await PostAsync(action, values ?? new Dictionary<string, string>(), token);
    public async Task<JsonDocument> PostAsync(string action,
        IReadOnlyDictionary<string, string> values,
        CancellationToken token = default)
    {
        // Caller values are copied after "action", so a caller key named "action" replaces it,
        // while device_id is written last and always overrides any caller value.
        var form = new Dictionary<string, string> { ["action"] = action };
        foreach (var item in values) form[item.Key] = item.Value;
        form["device_id"] = DeviceIdentity.Value;

        using var response = await _http.PostAsync(_settings.ApiUrl, new FormUrlEncodedContent(form), token);
        return await RequireJsonAsync(response, token);
    }
    /// <summary>
    /// Runs the work on the thread pool so the synchronous file checks and open stay off the
    /// caller's thread; a token already cancelled stops the task before it starts.
    /// </summary>
    public Task<JsonDocument> UploadMediaAsync(string filePath, string message, bool global,
        CancellationToken token = default) =>
        Task.Run(() => UploadMediaCoreAsync(filePath, message, global, token), token);

    private async Task<JsonDocument> UploadMediaCoreAsync(string filePath, string message, bool global,
        CancellationToken token)
    {
        var info = new FileInfo(filePath);
        // Validation runs before the stream is opened or the form is sent.
        ChatAttachment.Validate(filePath);
        var contentType = ChatAttachment.ContentType(info.Extension);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("upload"), "action");
        form.Add(new StringContent(_settings.ClientId), "client_id");
        form.Add(new StringContent(_settings.PeerToken), "peer_token");
        form.Add(new StringContent(DeviceIdentity.Value), "device_id");
        form.Add(new StringContent(message), "message");
        form.Add(new StringContent(global ? "global" : "room"), "channel");
        // A fresh request_id is made on every call, so unlike voice and GIF sends a retry here
        // cannot reuse the previous id.
        form.Add(new StringContent(Guid.NewGuid().ToString("N")), "request_id");
        // The stream is read while PostUploadAsync sends the form; a read failure there becomes
        // the "could not be read during upload" ApiException.
        await using var stream = File.OpenRead(filePath);
        using var media = new StreamContent(stream);
        media.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        form.Add(media, "media", info.Name);
        using var response = await PostUploadAsync(form, token);
        return await RequireJsonAsync(response, token);
    }

    /// <summary>
    /// First half of a two-step upload: the upload_id returned here is later passed to
    /// CommitMediaAsync to post it or to DiscardMediaAsync to drop it.
    /// </summary>
    public Task<string> StageMediaAsync(string filePath, CancellationToken token = default) =>
        Task.Run(() => StageMediaCoreAsync(filePath, token), token);

    private async Task<string> StageMediaCoreAsync(string filePath, CancellationToken token)
    {
        var info = new FileInfo(filePath);
        ChatAttachment.Validate(filePath);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("stage"), "action");
        form.Add(new StringContent(_settings.ClientId), "client_id");
        form.Add(new StringContent(_settings.PeerToken), "peer_token");
        form.Add(new StringContent(DeviceIdentity.Value), "device_id");
        await using var stream = File.OpenRead(filePath);
        using var media = new StreamContent(stream);
        media.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(ChatAttachment.ContentType(info.Extension));
        form.Add(media, "media", info.Name);
        using var response = await PostUploadAsync(form, token);
        // Only the id string is kept, so the parsed reply is disposed when the method returns.
        using var document = await RequireJsonAsync(response, token);
        var uploadId = Text(document.RootElement, "upload_id");
        // A reply that reports success but has no string upload_id is still treated as a failure.
        if (uploadId.Length == 0) throw new ApiException("The server did not return an attachment ID.");
        return uploadId;
    }

    /// <summary>
    /// Sends a small URL-encoded form, but through PostUploadAsync, so it goes to media_api.php
    /// with the upload timeout and error mapping; the caller supplies the request id and channel
    /// text.
    /// </summary>
    public async Task<JsonDocument> CommitMediaAsync(string uploadId,
        string requestId, string message, string channel, string targetClientId,
        CancellationToken token = default)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["action"] = "commit",
            ["client_id"] = _settings.ClientId,
            ["peer_token"] = _settings.PeerToken,
            ["device_id"] = DeviceIdentity.Value,
            ["upload_id"] = uploadId,
            ["request_id"] = requestId,
            ["message"] = message,
            ["channel"] = channel,
            ["target_client_id"] = targetClientId
        });
        using var response = await PostUploadAsync(form, token);
        return await RequireJsonAsync(response, token);
    }

    /// <summary>
    /// The reply is parsed only so RequireJsonAsync can throw on failure, then disposed at once.
    /// </summary>
    public async Task DiscardMediaAsync(string uploadId, CancellationToken token = default)
    {
        using var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["action"] = "discard",
            ["client_id"] = _settings.ClientId,
            ["peer_token"] = _settings.PeerToken,
            ["device_id"] = DeviceIdentity.Value,
            ["upload_id"] = uploadId
        });
        using var response = await PostUploadAsync(form, token);
        using var _ = await RequireJsonAsync(response, token);
    }

    /// <summary>
    /// The caller can pass a requestId so a retried clip keeps the same id; when it is null a new
    /// one is generated. targetClientId is always sent, as an empty field when not given.
    /// </summary>
    public async Task<JsonDocument> UploadVoiceAsync(byte[] wave, string room, CancellationToken token,
        string channel = "room", string? requestId = null, string targetClientId = "")
    {
        VoiceAudio.ValidateWave(wave);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("voice"), "action");
        form.Add(new StringContent(channel), "channel");
        form.Add(new StringContent(room), "room");
        form.Add(new StringContent(_settings.ClientId), "client_id");
        form.Add(new StringContent(_settings.PeerToken), "peer_token");
        form.Add(new StringContent(DeviceIdentity.Value), "device_id");
        form.Add(new StringContent(requestId ?? Guid.NewGuid().ToString("N")), "request_id");
        form.Add(new StringContent(targetClientId), "target_client_id");
        // The clip is uploaded from memory, so no file is opened and only network failures can
        // occur in PostUploadAsync.
        using var media = new ByteArrayContent(wave);
        media.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("audio/wav");
        form.Add(media, "media", "voice.wav");
        using var response = await PostUploadAsync(form, token);
        return await RequireJsonAsync(response, token);
    }
    /// <summary>
    /// Same flow as UploadMediaAsync, except the channel is fixed to "direct" and the recipient's
    /// id is added.
    /// </summary>
    public Task<JsonDocument> UploadDirectMediaAsync(string filePath, string message, string targetClientId,
        CancellationToken token = default) =>
        Task.Run(() => UploadDirectMediaCoreAsync(filePath, message, targetClientId, token), token);

    private async Task<JsonDocument> UploadDirectMediaCoreAsync(string filePath, string message,
        string targetClientId, CancellationToken token)
    {
        var info = new FileInfo(filePath);
        ChatAttachment.Validate(filePath);
        var contentType = ChatAttachment.ContentType(info.Extension);
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("upload"), "action");
        form.Add(new StringContent(_settings.ClientId), "client_id");
        form.Add(new StringContent(_settings.PeerToken), "peer_token");
        form.Add(new StringContent(DeviceIdentity.Value), "device_id");
        form.Add(new StringContent(message), "message");
        form.Add(new StringContent("direct"), "channel");
        form.Add(new StringContent(targetClientId), "target_client_id");
        form.Add(new StringContent(Guid.NewGuid().ToString("N")), "request_id");
        await using var stream = File.OpenRead(filePath);
        using var media = new StreamContent(stream);
        media.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        form.Add(media, "media", info.Name);
        using var response = await PostUploadAsync(form, token);
        return await RequireJsonAsync(response, token);
    }

    public Task<string> UploadProfilePictureAsync(string filePath, CancellationToken token = default) =>
        Task.Run(() => UploadProfilePictureCoreAsync(filePath, token), token);

    private async Task<string> UploadProfilePictureCoreAsync(string filePath, CancellationToken token)
    {
        var info = new FileInfo(filePath);
        // The extension switch below runs after this policy check, so an unsupported extension
        // throws before the file is opened.
        ProfileMediaPolicy.Validate(info);
        // The extension is lower-cased first, so ".JPG" and ".jpeg" both map to image/jpeg.
        var contentType = info.Extension.ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => throw new ApiException("Only PNG, JPEG, GIF, and WebP profile pictures are supported.")
        };
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("profile_picture"), "action");
        form.Add(new StringContent(_settings.ClientId), "client_id");
        form.Add(new StringContent(_settings.PeerToken), "peer_token");
        form.Add(new StringContent(DeviceIdentity.Value), "device_id");
        await using var stream = File.OpenRead(filePath);
        using var media = new StreamContent(stream);
        media.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        form.Add(media, "media", info.Name);
        using var response = await PostUploadAsync(form, token);
        using var document = await RequireJsonAsync(response, token);
        // Success without a string avatar_url is reported as an error rather than returning an
        // empty URL.
        var url = Text(document.RootElement, "avatar_url");
        if (url.Length == 0) throw new ApiException("The server did not return the profile picture URL.");
        return url;
    }

    public Task<string> UploadProfileBannerAsync(string filePath, CancellationToken token = default) =>
        Task.Run(() => UploadProfileBannerCoreAsync(filePath, token), token);

    private async Task<string> UploadProfileBannerCoreAsync(string filePath, CancellationToken token)
    {
        var info = new FileInfo(filePath);
        // Exists is checked first so Length is never read for a missing file; an empty file or one
        // over 8,388,608 bytes is rejected, e.g. exactly 8 MiB passes and one byte more fails, all
        // with the same message.
        if (!info.Exists || info.Length is < 1 or > 8 * 1024 * 1024)
            throw new ApiException("Profile banners must be 8 MiB or smaller.");
        var contentType = info.Extension.ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => throw new ApiException("Only PNG, JPEG, GIF, and WebP profile banners are supported.")
        };
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent("profile_banner"), "action");
        form.Add(new StringContent(_settings.ClientId), "client_id");
        form.Add(new StringContent(_settings.PeerToken), "peer_token");
        form.Add(new StringContent(DeviceIdentity.Value), "device_id");
        await using var stream = File.OpenRead(filePath);
        using var media = new StreamContent(stream);
        media.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        form.Add(media, "media", info.Name);
        using var response = await PostUploadAsync(form, token);
        using var document = await RequireJsonAsync(response, token);
        var url = Text(document.RootElement, "banner_url");
        if (url.Length == 0) throw new ApiException("The server did not return the profile banner URL.");
        return url;
    }
    public async Task<IReadOnlyList<GifSearchItem>> SearchGifsAsync(string query, CancellationToken token = default)
    {
        var search = query.Trim();
        var cacheDirectory = Path.Combine(LauncherSettings.DataDirectory, "cache", "giphy");
        // The key is the lower-case hex SHA-256 of the trimmed, lower-cased query, so "Cats " and
        // "cats" share one 64-character cache file.
        var cacheKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(search.ToLowerInvariant())))
            .ToLowerInvariant();
        var cachePath = Path.Combine(cacheDirectory, cacheKey + ".json");
        try
        {
            // A cache file counts only if written in the last six hours and holding at least one
            // item; an empty list falls through to a network search.
            if (File.Exists(cachePath) && DateTime.UtcNow - File.GetLastWriteTimeUtc(cachePath) < TimeSpan.FromHours(6))
            {
                var cached = JsonSerializer.Deserialize<List<GifSearchItem>>(await File.ReadAllTextAsync(cachePath, token));
                if (cached is { Count: > 0 }) return cached;
            }
        }
        catch { }
        // The key and rating must be known before the query string can be built.
        await EnsureGiphyConfigurationAsync(token);
        // An empty query asks for trending GIFs, and no "q" parameter is added.
        var endpoint = search.Length == 0 ? "https://api.giphy.com/v1/gifs/trending" : "https://api.giphy.com/v1/gifs/search";
        var parameters = new Dictionary<string, string>
        {
            ["api_key"] = _giphyKey,
            ["limit"] = "50",
            ["rating"] = _giphyRating
        };
        if (search.Length > 0) parameters["q"] = search;
        // Each key and value is percent-escaped, so a query like "a&b" stays one parameter.
        var url = endpoint + "?" + string.Join("&", parameters.Select(v =>
            Uri.EscapeDataString(v.Key) + "=" + Uri.EscapeDataString(v.Value ?? "")));
        // Asks for HTTP/2 but lets the connection fall back to an older version.
        using var request = new HttpRequestMessage(HttpMethod.Get, url)
        {
            Version = System.Net.HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
        using var response = await _http.SendAsync(request, token);
        var payload = await response.Content.ReadAsStringAsync(token);
        // The body is read before the status check so GIPHY's own error text can go into the
        // message.
        if (!response.IsSuccessStatusCode)
        {
            var message = GiphyError(payload);
            throw new ApiException($"GIPHY search failed (HTTP {(int)response.StatusCode})" + (message.Length > 0 ? ": " + message : "."));
        }
        using var json = JsonDocument.Parse(payload);
        var items = new List<GifSearchItem>();
        // A reply without "data" yields an empty list, and items lacking "images" or either
        // rendition URL are skipped.
        if (json.RootElement.TryGetProperty("data", out var data))
        {
            foreach (var item in data.EnumerateArray())
            {
                if (!item.TryGetProperty("images", out var images)) continue;
                var preview = RenditionUrl(images, "fixed_width_small");
                var media = RenditionUrl(images, "fixed_width");
                if (preview.Length == 0 || media.Length == 0) continue;
                // Title falls back to "GIF" when missing or not a string; the analytics URL stays
                // empty when there is no analytics.onsend entry.
                items.Add(new GifSearchItem
                {
                    Id = Text(item, "id"),
                    Title = Text(item, "title", "GIF"),
                    PreviewUrl = preview,
                    MediaUrl = media,
                    AnalyticsSendUrl = item.TryGetProperty("analytics", out var analytics) &&
                        analytics.TryGetProperty("onsend", out var onSend) ? Text(onSend, "url") : ""
                });
            }
        }
        // Results are written even when empty, and any write failure is ignored, so the search
        // result is returned either way.
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            await File.WriteAllTextAsync(cachePath, JsonSerializer.Serialize(items), token);
        }
        catch { }
        return items;
    }
    /// <summary>
    /// Posts to gif_api.php with the PeerAuth fields; a caller-supplied requestId lets a retry keep
    /// the same id.
    /// </summary>
    public async Task<JsonDocument> SendGifAsync(GifSearchItem gif, bool global, CancellationToken token = default, string? requestId = null)
    {
        var form = PeerAuth();
        form["action"] = "send";
        form["channel"] = global ? "global" : "room";
        form["giphy_id"] = gif.Id;
        form["title"] = gif.Title;
        form["media_url"] = gif.MediaUrl;
        form["request_id"] = requestId ?? Guid.NewGuid().ToString("N");
        using var response = await _http.PostAsync(CompanionUrl("gif_api.php"), new FormUrlEncodedContent(form), token);
        var result = await RequireJsonAsync(response, token);
        // The ping happens only after RequireJsonAsync accepted the send, and only for an https
        // URL on api.giphy.com; any failure, including cancellation, is ignored and the send
        // result is still returned.
        if (Uri.TryCreate(gif.AnalyticsSendUrl, UriKind.Absolute, out var analytics) &&
            analytics.Scheme == Uri.UriSchemeHttps && analytics.Host.Equals("api.giphy.com", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var report = await _http.GetAsync(analytics, token);
            }
            catch { }
        }
        return result;
    }
    /// <summary>
    /// PeerAuth supplies the identity fields; PostAsync then adds the action and sets device_id
    /// again. Blank media fields are left out of the form.
    /// </summary>
    public async Task<JsonDocument> SendDirectMessageAsync(string targetClientId, string message,
        string? mediaUrl = null, string? mediaType = null, CancellationToken token = default,
        string? requestId = null)
{
    var values = PeerAuth();

    values["target_client_id"] = targetClientId;
    values["message"]          = message;
    values["request_id"]       = requestId ?? Guid.NewGuid().ToString("N");

    if (!string.IsNullOrWhiteSpace(mediaUrl)) values["media_url"]  = mediaUrl;
    if (!string.IsNullOrWhiteSpace(mediaType)) values["media_type"] = mediaType;

    return await PostAsync("social_send_dm", values, token);
}
    public async Task<JsonDocument> SendDirectGifAsync(string targetClientId, GifSearchItem gif, CancellationToken token = default,
        string? requestId = null)
    {
        // A GIF direct message has empty text, the GIF's media URL and media type "gif".
        var result = await SendDirectMessageAsync(targetClientId, "", gif.MediaUrl, "gif", token, requestId);
        if (Uri.TryCreate(gif.AnalyticsSendUrl, UriKind.Absolute, out var analytics) &&
            analytics.Scheme == Uri.UriSchemeHttps && analytics.Host.Equals("api.giphy.com", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                using var report = await _http.GetAsync(analytics, token);
            }
            catch { }
        }
        return result;
    }
    /// <summary>
    /// Runs the config request only while no key is stored; a reply without a key throws, and since
    /// the key stays blank the next search asks again.
    /// </summary>
    private async Task EnsureGiphyConfigurationAsync(CancellationToken token)
    {
        if (!string.IsNullOrWhiteSpace(_giphyKey)) return;
        var values = PeerAuth();
        values["action"] = "config";
        using var response = await _http.PostAsync(CompanionUrl("gif_api.php"), new FormUrlEncodedContent(values), token);
        using var document = await RequireJsonAsync(response, token);
        _giphyKey = Text(document.RootElement, "api_key");
        // The rating is updated before the key check, so it can change even when the call then
        // throws.
        _giphyRating = Text(document.RootElement, "rating", "pg-13");
        if (_giphyKey.Length == 0) throw new ApiException("GIF search is not configured on Hostinger yet.");
    }
    /// <summary>
    /// Builds a new dictionary on each call, so callers can add fields without affecting other
    /// requests.
    /// </summary>
    public Dictionary<string, string> PeerAuth() => new()
    {
        ["client_id"] = _settings.ClientId,
        ["peer_token"] = _settings.PeerToken,
        ["client_version"] = AppInfo.DisplayVersion,
        ["device_id"] = DeviceIdentity.Value
    };

    /// <summary>
    /// Maps transport failures of the upload client into ApiException messages and writes a
    /// diagnostic line first; these catches cover only the send itself, not the reply parsed
    /// afterwards.
    /// </summary>
    private async Task<HttpResponseMessage> PostUploadAsync(HttpContent content, CancellationToken token)
    {
        try
        {
            return await _uploadHttp.PostAsync(CompanionUrl("media_api.php"), content, token);
        }
        catch (OperationCanceledException exception) when (!token.IsCancellationRequested)
        {
            DiagnosticLog.Write("media", $"Upload timeout: {exception.GetType().Name}");
            throw new ApiException("The media request timed out. Check your connection and retry.");
        }
        catch (HttpRequestException exception)
        {
            DiagnosticLog.Write("media", $"Upload transport failed: {exception.GetType().Name}/{exception.InnerException?.GetType().Name}");
            throw new ApiException("The upload connection was interrupted. Check your connection and retry.");
        }
        catch (IOException exception)
        {
            DiagnosticLog.Write("media", $"Upload source stream failed: {exception.GetType().Name}/{exception.InnerException?.GetType().Name}");
            throw new ApiException("The selected file could not be read during upload. Select it again or retry.");
        }
    }

    private string CompanionUrl(string fileName)
    {
        if (!_settings.ApiUrl.EndsWith("chat_api.php", StringComparison.OrdinalIgnoreCase))
            return new Uri(new Uri(_settings.ApiUrl), fileName).ToString();
        const string tail = "chat_api.php";
        return _settings.ApiUrl[..^tail.Length] + fileName;
    }
    /// <summary>
    /// Only string values count; a missing property, a number, or null yields the fallback.
    /// </summary>
    private static string Text(JsonElement element, string name, string fallback = "")
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? fallback : fallback;
    }
    private static string RenditionUrl(JsonElement images, string name)
    {
        return images.TryGetProperty(name, out var rendition) ? Text(rendition, "url") : "";
    }
    /// <summary>
    /// For a JSON body, meta.msg is preferred, then a top-level message; a meta object without msg
    /// gives "", and the caller then ends its message with a period.
    /// </summary>
    private static string GiphyError(string payload)
    {
        try
        {
            using var json = JsonDocument.Parse(payload);
            if (json.RootElement.TryGetProperty("meta", out var meta)) return Text(meta, "msg");
            return Text(json.RootElement, "message");
        }
        catch
        {
            // A non-JSON body, such as an HTML error page, has its tags replaced by spaces,
            // whitespace collapsed, and is cut to 240 characters.
            var plain = System.Text.RegularExpressions.Regex.Replace(payload, "<[^>]+>", " ");
            plain = System.Text.RegularExpressions.Regex.Replace(plain, "\\s+", " ").Trim();
            return plain.Length > 240 ? plain[..240] : plain;
        }
    }
    /// <summary>
    /// The body is read whatever the status, so JSON error details from non-2xx replies can still
    /// be reported.
    /// </summary>
    private static async Task<JsonDocument> RequireJsonAsync(HttpResponseMessage response, CancellationToken token)
    {
        var payload = await response.Content.ReadAsStringAsync(token);
        JsonDocument document;
        try { document = JsonDocument.Parse(payload); }
        catch { throw new ApiException($"The server returned invalid JSON (HTTP {(int)response.StatusCode})."); }
        try
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new ApiException("The server returned an invalid response object.");
            // Success requires a 2xx status and a "success" property that is the JSON literal
            // true; a string "true" or 1 fails.
            if (!response.IsSuccessStatusCode ||
                !root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True)
            {
                var message = Text(root, "error", "The server rejected the request.");
                // A "banned" code becomes BannedException carrying the message and two link fields
                // from the reply, so callers can tell it apart from other rejections.
                if (Text(root, "code") == "banned")
                    throw new BannedException(message, Text(root, "discord_url"), Text(root, "forum_url"));
                throw new ApiException($"{message} (HTTP {(int)response.StatusCode})");
            }
            return document;
        }
        catch { document.Dispose(); throw; }
    }
    /// <summary>
    /// Disposing each HttpClient also disposes the handler it was built with.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _uploadHttp.Dispose();
    }
}
