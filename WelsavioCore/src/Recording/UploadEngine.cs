using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Welsavio.Core.Recording;

/// <summary>One upload attempt of a mixed recording: mint it, send each leg's file to its presigned
/// URL, confirm the legs, complete. All progress lives in <see cref="Manifest"/>, saved to handoff.json
/// after every change, so the next attempt resumes where this one stopped.</summary>
public sealed class UploadEngine
{
    private readonly string _directory;
    private readonly WelsavioEnvironment _env;
    private readonly HttpClient _api;
    private readonly HttpClient _storage;
    private readonly Func<CancellationToken, Task<string?>> _accessToken;
    private readonly IChannelExporter _channels;
    private readonly Action<string> _log;

    public UploadEngine(
        string directory,
        UploadManifest manifest,
        WelsavioEnvironment env,
        HttpClient api,
        HttpClient storage,
        Func<CancellationToken, Task<string?>> accessToken,
        IChannelExporter channels,
        Action<string>? log = null)
    {
        _directory = directory;
        Manifest = manifest;
        _env = env;
        _api = api;
        _storage = storage;
        _accessToken = accessToken;
        _channels = channels;
        _log = log ?? (_ => { });
    }

    /// <summary>The manifest this attempt advances in place; read after a failure to resume.</summary>
    public UploadManifest Manifest { get; }

    /// <summary>Runs the handoff to the end and returns the recording id. <paramref name="onMinted"/>
    /// hears a freshly minted id before any body goes out.</summary>
    public async Task<string> RunAsync(Func<string, Task>? onMinted, CancellationToken ct = default)
    {
        var m = Manifest;
        if (m.State == HandoffState.Done)
        {
            return m.RecordingId;
        }

        if (m.ChannelFile is null || !File.Exists(Path.Combine(_directory, m.ChannelFile)))
        {
            ExportedChannel channel;
            try
            {
                channel = await _channels.ExportAsync(_directory, m, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Nothing on disk to make the channel from: retrying cannot help.
                throw Fatal("Could not prepare the recording's audio: " + ex.Message);
            }
            m.ChannelFile = channel.FileName;
            m.ChannelContentType = channel.ContentType;
            m.Save(_directory);
        }

        if (m.RecordingId is null)
        {
            var reply = await MintAsync(ct).ConfigureAwait(false);
            m.RecordingId = reply.Id;
            m.MintedAt = DateTimeOffset.UtcNow;
            m.Video = reply.Video;
            m.Channel = reply.Channel;
            m.Save(_directory);
            _log("upload: minted " + reply.Id);
            if (onMinted != null)
            {
                await onMinted(reply.Id).ConfigureAwait(false);
            }
        }

        var id = m.RecordingId;
        foreach (var (name, leg, file, type) in new[]
                 {
                     ("video", m.Video, m.MixedFile, m.MixedContentType),
                     ("channel", m.Channel, m.ChannelFile, m.ChannelContentType),
                 })
        {
            // A null channel leg: the server asked for no channel body.
            if (leg is null)
            {
                continue;
            }
            if (leg.NeedsBytes)
            {
                await PutAsync(leg, file, type, ct).ConfigureAwait(false);
                leg.PutDone = true;
                m.Save(_directory);
            }
            if (!leg.Confirmed)
            {
                using var _ = await SendApiAsync($"recordings/{id}/legs/{name}/confirm",
                    new() { ["upload_id"] = leg.UploadId }, abandonable: true, ct).ConfigureAwait(false);
                leg.Confirmed = true;
                m.Save(_directory);
            }
        }

        using (await SendApiAsync($"recordings/{id}/complete", null, abandonable: true, ct).ConfigureAwait(false))
        {
        }
        m.State = HandoffState.Done;
        m.Save(_directory);
        return id;
    }

    /// POST /recordings: the id and a presigned target per leg.
    private async Task<MintReply> MintAsync(CancellationToken ct)
    {
        var m = Manifest;
        using var response = await SendApiAsync("recordings", new()
        {
            ["duration"] = m.Duration,
            ["calendar_event_id"] = m.CalendarEventId,
            ["mixed_content_type"] = m.MixedContentType,
            ["channel_content_type"] = m.ChannelContentType,
        }, abandonable: false, ct).ConfigureAwait(false);
        try
        {
            return await response.Content.ReadFromJsonAsync<MintReply>(ct).ConfigureAwait(false)
                   ?? throw new JsonException("empty body");
        }
        catch (JsonException)
        {
            // A proxy page behind a 2xx: nothing was learned, so the next attempt mints again.
            throw new UploadTransientException("The server's reply could not be read.");
        }
    }

    /// The whole file in one request, with the method and signed headers the mint handed out.
    private async Task PutAsync(UploadLegState leg, string file, string contentType, CancellationToken ct)
    {
        FileStream body;
        try
        {
            body = File.OpenRead(Path.Combine(_directory, file));
        }
        catch (IOException ex)
        {
            throw Fatal("The recording file is missing: " + ex.Message);
        }
        using var request = new HttpRequestMessage(new HttpMethod(leg.Method), leg.Url) { Content = new StreamContent(body) };
        request.Content.Headers.ContentType = new(contentType);
        foreach (var (name, value) in leg.Headers)
        {
            // Content headers (Content-Type, Content-MD5...) are refused by the request's own set.
            if (!request.Headers.TryAddWithoutValidation(name, value))
            {
                request.Content.Headers.Remove(name);
                request.Content.Headers.TryAddWithoutValidation(name, value);
            }
        }
        using var _ = await SendAsync(_storage, request, abandonable: false, ct).ConfigureAwait(false);
    }

    private async Task<HttpResponseMessage> SendApiAsync(
        string path, Dictionary<string, object?>? body, bool abandonable, CancellationToken ct)
    {
        var token = await _accessToken(ct).ConfigureAwait(false) ?? throw new UploadNotAuthenticatedException();
        using var request = new HttpRequestMessage(HttpMethod.Post, _env.ApiV2(path))
        {
            Content = body is null ? null : JsonContent.Create(body),
        };
        request.Headers.Authorization = new("Bearer", token);
        return await SendAsync(_api, request, abandonable, ct).ConfigureAwait(false);
    }

    /// <summary>Sends and classifies: 2xx is returned, everything else becomes an UploadException.
    /// <paramref name="abandonable"/>: a 404/410 means the server dropped the minted recording.</summary>
    private async Task<HttpResponseMessage> SendAsync(
        HttpClient client, HttpRequestMessage request, bool abandonable, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            throw new UploadTransientException("Network error while uploading: " + ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Timed out rather than cancelled by the caller.
            throw new UploadTransientException("The upload timed out.");
        }
        if (response.IsSuccessStatusCode)
        {
            return response;
        }

        var status = (int)response.StatusCode;
        response.Dispose();
        if (status == 401)
        {
            throw new UploadNotAuthenticatedException();
        }
        if (status >= 500)
        {
            throw new UploadTransientException($"The server is unavailable (HTTP {status}).");
        }
        if (abandonable && status is 404 or 410)
        {
            throw Abandon();
        }
        throw Fatal($"The server refused the upload (HTTP {status}).");
    }

    /// The minted recording is gone server-side: forget it so the next attempt mints afresh.
    private UploadTransientException Abandon()
    {
        var m = Manifest;
        _log("upload: recording " + m.RecordingId + " abandoned by the server; minting again");
        (m.AbandonedRecordingIds ??= []).Add(m.RecordingId);
        m.RecordingId = null;
        m.MintedAt = null;
        m.Video = null;
        m.Channel = null;
        m.Save(_directory);
        return new UploadTransientException("The server dropped the recording; starting the upload again.");
    }

    private UploadFatalException Fatal(string message)
    {
        Manifest.LastError = message;
        Manifest.Save(_directory);
        _log("upload: " + message);
        return new UploadFatalException(message);
    }

    private sealed record MintReply(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("video")] UploadLegState Video,
        [property: JsonPropertyName("channel")] UploadLegState? Channel);
}
