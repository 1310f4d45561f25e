namespace TALNENIX.Monitor;

/// <summary>Configuration for <see cref="TalnenixMonitor"/>.</summary>
public sealed class TalnenixMonitorOptions
{
    private int _queueCapacity = 256;
    private int _maxRetries = 3;
    private int _batchSize = 20;
    private TimeSpan _requestTimeout = TimeSpan.FromSeconds(5);
    private TimeSpan _shutdownTimeout = TimeSpan.FromSeconds(2);

    /// <summary>Base URL of the ingest API (http or https); events are posted to <c>/v1/events</c> below it.</summary>
    public string Endpoint { get; set; } = string.Empty;

    /// <summary>The monitor's <c>key</c> used for auth.</summary>
    public string? Key { get; set; }

    /// <summary>Release/version tag stamped on every event.</summary>
    public string? Release { get; set; }

    /// <summary>Attach source lines around in-app stack frames. Default true.</summary>
    public bool IncludeSourceContext { get; set; } = true;

    /// <summary>Kill switch. Default true; flip off to disable delivery without removing the package.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Bounded queue size. Overflow is dropped (fail open). Range 1-10000.</summary>
    public int QueueCapacity
    {
        get => _queueCapacity;
        // Out-of-range values are clamped rather than rejected, e.g. 0 becomes 1 and 50000 becomes
        // 10000.
        set => _queueCapacity = Math.Clamp(value, 1, 10000);
    }

    /// <summary>Retries per event on failure. Range 0-10.</summary>
    public int MaxRetries
    {
        get => _maxRetries;
        set => _maxRetries = Math.Clamp(value, 0, 10);
    }

    /// <summary>Max events sent per batch request. Range 1-100.</summary>
    public int BatchSize
    {
        get => _batchSize;
        set => _batchSize = Math.Clamp(value, 1, 100);
    }

    /// <summary>Per-request HTTP timeout (non-positive reverts to the 5s default; max 60s).</summary>
    public TimeSpan RequestTimeout
    {
        get => _requestTimeout;
        // Zero or negative falls back to 5s and anything over 60s becomes 60s; e.g. 90s becomes
        // 60s.
        set => _requestTimeout = value <= TimeSpan.Zero ? TimeSpan.FromSeconds(5)
            : value > TimeSpan.FromSeconds(60) ? TimeSpan.FromSeconds(60) : value;
    }

    /// <summary>How long to wait for the queue to drain on application shutdown (non-positive reverts to 2s; max 30s).</summary>
    public TimeSpan ShutdownTimeout
    {
        get => _shutdownTimeout;
        set => _shutdownTimeout = value <= TimeSpan.Zero ? TimeSpan.FromSeconds(2)
            : value > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : value;
    }

    /// <summary>
    /// All four must hold; an empty key, a relative URL or a non-http scheme such as ftp leaves the
    /// monitor inactive.
    /// </summary>
    internal bool IsActive => Enabled
        && !string.IsNullOrWhiteSpace(Key)
        && Uri.TryCreate(Endpoint, UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    internal string EventsUrl => Endpoint.TrimEnd('/') + "/v1/events";
}
