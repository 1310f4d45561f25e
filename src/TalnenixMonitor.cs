using Microsoft.Extensions.Logging;

namespace TALNENIX.Monitor;

/// <summary>
/// Builds events from exceptions and messages and puts them on the <see cref="EventQueue"/>, which
/// the sender drains. Registered with <c>services.AddTalnenixMonitor(...)</c>; capture never throws.
/// </summary>
public sealed class TalnenixMonitor : ITalnenixMonitor
{
    private readonly TalnenixMonitorOptions _options;
    private readonly EventQueue _queue;
    private readonly ILogger? _logger;

    internal TalnenixMonitor(TalnenixMonitorOptions options, EventQueue queue, ILogger? logger)
    {
        _options = options;
        _queue = queue;
        _logger = logger;
    }

    /// <inheritdoc />
    public void CaptureException(Exception exception, CaptureOptions? options = null)
        => Capture(exception, options, manual: true);

    /// <inheritdoc />
    public void CaptureMessage(string message, string level = "info", CaptureOptions? options = null)
    {
        if (!_options.IsActive || !_queue.HasRoom) return;
        try
        {
            Enqueue(EventBuilder.FromMessage(message, level, _options.Release, manual: true, options));
        }
        catch (Exception e)
        {
            _logger?.LogDebug(e, "TALNENIX.Monitor could not capture a message.");
        }
    }

    /// <summary>Captures an exception; <paramref name="manual"/> is false for the middleware's reports.</summary>
    internal void Capture(Exception exception, CaptureOptions? options, bool manual)
    {
        // A full queue would drop the event anyway, so it is not built.
        if (!_options.IsActive || !_queue.HasRoom) return;
        try
        {
            var evt = EventBuilder.FromException(exception, _options.Release, manual, options,
                _options.IncludeSourceContext);
            if (options?.Level is not null)
                evt.Level = EventBuilder.NormalizeLevel(options.Level);
            Enqueue(evt);
        }
        catch (Exception e)
        {
            _logger?.LogDebug(e, "TALNENIX.Monitor could not capture an exception.");
        }
    }

    private void Enqueue(TalnenixEvent evt)
    {
        if (!_queue.TryEnqueue(evt))
            _logger?.LogDebug("TALNENIX.Monitor queue is full; event {EventId} dropped.", evt.EventId);
    }
}
