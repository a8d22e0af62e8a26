/*
 * Starts staging a media file through the API client as soon as it is constructed, then lets the
 * caller either commit the staged upload as a message or cancel it. The staging task is shared
 * state. Retry replaces it after a fault or cancellation. CommitAsync awaits it, and if the server
 * reports the attachment expired or missing, it restages and commits once more. Cancel stops
 * staging and discards the upload in the background unless a commit has already completed.
 */
using System.Text.Json;

namespace FenvaTra;

internal sealed class PendingMediaUpload
{
    private readonly ApiClient _api;
    private readonly string _path;
    /// <summary>
    /// One id per instance, passed to both commit attempts, so a restaged commit sends the same
    /// request id.
    /// </summary>
    private readonly string _requestId = Guid.NewGuid().ToString("N");
    private Task<string> _staged;
    private bool _committed;
    private CancellationTokenSource _cancellation = new();

    public PendingMediaUpload(ApiClient api, string path)
    {
        _api = api;
        _path = path;
        _staged = api.StageMediaAsync(path, _cancellation.Token);
    }

    public Task Ready => _staged;
    public string RequestId => _requestId;

    public void Retry()
    {
        // Only a faulted or cancelled stage can be retried; a running or completed one throws.
        if (!_staged.IsFaulted && !_staged.IsCanceled) throw new InvalidOperationException("The attachment is not in a retryable state.");
        _cancellation.Dispose();
        _cancellation = new CancellationTokenSource();
        _staged = _api.StageMediaAsync(_path, _cancellation.Token);
    }

    public async Task<JsonDocument> CommitAsync(
        string message, string channel, string targetClientId, CancellationToken token)
    {
        var uploadId = await _staged.WaitAsync(token);
        JsonDocument result;
        try
        {
            result = await _api.CommitMediaAsync(
                uploadId, _requestId, message, channel, targetClientId, token);
        }
        catch (ApiException ex) when (
            ex.Message.Contains("Attachment expired", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("Attachment was not found", StringComparison.OrdinalIgnoreCase))
        {
            // Restages with the instance's own token so Cancel can still stop it; a second failure
            // propagates to the caller.
            _staged = _api.StageMediaAsync(_path, _cancellation.Token);
            uploadId = await _staged.WaitAsync(token);
            result = await _api.CommitMediaAsync(
                uploadId, _requestId, message, channel, targetClientId, token);
        }
        // Set only after a commit succeeds; Cancel and DiscardWhenReadyAsync both check it.
        _committed = true;
        return result;
    }

    public void Cancel()
    {
        if (_committed) return;
        _cancellation.Cancel();
        _ = DiscardWhenReadyAsync(_staged);
    }

    private async Task DiscardWhenReadyAsync(Task<string> staged)
    {
        try
        {
            var uploadId = await staged;
            // Checked again after the await because a commit can finish while staging is still
            // completing.
            if (!_committed) await _api.DiscardMediaAsync(uploadId, default);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Failures other than cancellation are only logged, never rethrown.
            DiagnosticLog.Write("media", "Abandoned staged media will expire server-side: " + ex.Message);
        }
    }
}
