using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TALNENIX.Monitor;

/// <summary>
/// The queue's single reader: posts scrubbed events in batches to the ingest API, retrying a 5xx,
/// a 429, a network error or a timeout, and drains what is queued on shutdown.
/// </summary>
internal sealed class EventSender : IHostedService, IDisposable
{
    private static readonly TimeSpan RetryPause = TimeSpan.FromMilliseconds(200);

    private readonly EventQueue _queue;
    private readonly TalnenixMonitorOptions _options;
    private readonly HttpClient _http;
    private readonly ILogger? _logger;
    /// <summary>Ends the wait for new events; a batch already taken is still sent.</summary>
    private readonly CancellationTokenSource _stopping = new();
    /// <summary>Ends any send in progress once the shutdown timeout has passed.</summary>
    private readonly CancellationTokenSource _abort = new();
    private Task? _loop;

    public EventSender(EventQueue queue, TalnenixMonitorOptions options, HttpMessageHandler? handler, ILogger? logger)
    {
        _queue = queue;
        _options = options;
        _logger = logger;
        // A handler from the container belongs to the container, so the client does not dispose it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // RequestTimeout is applied to each try instead.
        _http.Timeout = Timeout.InfiniteTimeSpan;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        if (_options.IsActive)
            _loop = Task.Run(RunAsync, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_loop is null) return;

        // The loop sends what is still queued, then ends; whatever is left after ShutdownTimeout
        // is dropped.
        _stopping.Cancel();
        _abort.CancelAfter(_options.ShutdownTimeout);
        await Task.WhenAny(_loop, Task.Delay(Timeout.Infinite, cancellationToken)).ConfigureAwait(false);
    }

    private async Task RunAsync()
    {
        var batch = new List<TalnenixEvent>(_options.BatchSize);
        try
        {
            do
            {
                while (_queue.Drain(batch, _options.BatchSize) > 0)
                {
                    await SendAsync(batch).ConfigureAwait(false);
                    batch.Clear();
                }
            }
            while (await _queue.WaitToReadAsync(_stopping.Token).ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Stopped, or the shutdown timeout ended the last send.
        }
        catch (Exception e)
        {
            _logger?.LogError(e, "TALNENIX.Monitor sender stopped.");
        }
    }

    private async Task SendAsync(List<TalnenixEvent> batch)
    {
        var events = new List<TalnenixEvent>(batch.Count);
        foreach (var e in batch)
        {
            // An event the serializer cannot write is left out so it cannot sink the whole batch.
            if (TalnenixJson.TrySerialize(Scrubber.Scrub(e), out _))
                events.Add(e);
            else
                _logger?.LogWarning("TALNENIX.Monitor dropped event {EventId}: it could not be serialized.", e.EventId);
        }
        if (events.Count == 0) return;

        var body = TalnenixJson.SerializeBatch(events);
        for (var attempt = 0; ; attempt++)
        {
            string failure;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _options.EventsUrl)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json"),
                };
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _options.Key);

                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_abort.Token);
                timeout.CancelAfter(_options.RequestTimeout);
                using var response = await _http.SendAsync(request, timeout.Token).ConfigureAwait(false);

                var status = (int)response.StatusCode;
                if (response.IsSuccessStatusCode) return;
                if (status < 500 && status != 429)
                {
                    _logger?.LogWarning("TALNENIX.Monitor ingest refused {Count} events with status {Status}; dropped.",
                        events.Count, status);
                    return;
                }
                failure = "status " + status;
            }
            catch (Exception e) when (!_abort.IsCancellationRequested)
            {
                // A network error, or the request timeout.
                failure = e.GetType().Name;
            }

            if (attempt >= _options.MaxRetries)
            {
                _logger?.LogWarning("TALNENIX.Monitor dropped {Count} events after {Tries} tries ({Failure}).",
                    events.Count, attempt + 1, failure);
                return;
            }
            await Task.Delay(RetryPause, _abort.Token).ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        _http.Dispose();
        _stopping.Dispose();
        _abort.Dispose();
    }
}
