/*
 * Tests the monitor through a generic host. Build registers it with a RecordingHandler and a test
 * endpoint and key, and Run starts the host, captures, then stops it so the sender drains the
 * queue before the recorded requests and events are checked. The cases cover registration from
 * code and from configuration, how capture options, levels and source context reach the event,
 * batching, scrubbing, retries and drops, the shutdown timeout, inactive options, a full queue,
 * and capture that must not throw.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TALNENIX.Monitor.Tests;

public class MonitorTests
{
    /// <summary>
    /// Shared with the middleware tests; configure runs after the endpoint and key are set, so a
    /// test can override either of them.
    /// </summary>
    internal static IHost Build(RecordingHandler handler, Action<TalnenixMonitorOptions>? configure = null)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton<HttpMessageHandler>(handler);
        builder.Services.AddTalnenixMonitor(o =>
        {
            o.Endpoint = "http://ingest.test/";
            o.Key = "test-key";
            configure?.Invoke(o);
        });
        return builder.Build();
    }

    // Starts a host, captures while it runs, and stops it, which drains the queue.
    private static async Task<RecordingHandler> Run(Action<ITalnenixMonitor> capture,
        Action<TalnenixMonitorOptions>? configure = null, RecordingHandler? handler = null)
    {
        handler ??= new RecordingHandler();
        using var host = Build(handler, configure);
        await host.StartAsync();
        capture(host.Services.GetRequiredService<ITalnenixMonitor>());
        await host.StopAsync();
        return handler;
    }

    [Fact]
    public async Task RegisterFromCode_OneMonitorInstance_HostedSender_EntryAssemblyRelease()
    {
        var handler = new RecordingHandler();
        using var host = Build(handler);

        // Both registrations must resolve to one instance, so the middleware, which takes
        // TalnenixMonitor, and code asking for ITalnenixMonitor feed the same queue.
        Assert.Same(host.Services.GetRequiredService<TalnenixMonitor>(),
            host.Services.GetRequiredService<ITalnenixMonitor>());
        Assert.Contains(host.Services.GetServices<IHostedService>(), s => s is EventSender);

        await host.StartAsync();
        host.Services.GetRequiredService<ITalnenixMonitor>().CaptureMessage("hello");
        await host.StopAsync();

        // With no Release set, the release is expected to be the entry assembly's informational
        // version with the build metadata after '+' removed, so 1.2.3+abc would become 1.2.3.
        var version = Assembly.GetEntryAssembly()!
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
        Assert.Equal(version.Split('+')[0], Assert.Single(handler.Events).GetProperty("release").GetString());
    }

    [Fact]
    public async Task RegisterFromConfiguration_BindsTheTalnenixMonitorSection()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["TalnenixMonitor:Endpoint"] = "http://ingest.test",
            ["TalnenixMonitor:Key"] = "config-key",
            ["TalnenixMonitor:Release"] = "shop@2.0.0",
            ["TalnenixMonitor:Enabled"] = "true",
            ["TalnenixMonitor:QueueCapacity"] = "7",
            ["TalnenixMonitor:MaxRetries"] = "1",
            ["TalnenixMonitor:BatchSize"] = "1",
            ["TalnenixMonitor:RequestTimeout"] = "00:00:03",
            ["TalnenixMonitor:ShutdownTimeout"] = "00:00:04",
            ["TalnenixMonitor:IncludeSourceContext"] = "false",
        }).Build();
        var handler = new RecordingHandler();
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddSingleton<HttpMessageHandler>(handler);
        builder.Services.AddTalnenixMonitor(configuration);
        using var host = builder.Build();

        var options = host.Services.GetRequiredService<TalnenixMonitorOptions>();
        // The section's time spans are written as hh:mm:ss, so 00:00:03 binds to three seconds.
        Assert.Equal((7, 1, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4), false),
            (options.QueueCapacity, options.MaxRetries, options.RequestTimeout, options.ShutdownTimeout,
                options.IncludeSourceContext));

        await host.StartAsync();
        var monitor = host.Services.GetRequiredService<ITalnenixMonitor>();
        monitor.CaptureMessage("one");
        monitor.CaptureMessage("two");
        await host.StopAsync();

        // With BatchSize 1 the two messages go out as two separate posts.
        Assert.Equal(2, handler.Requests.Count);
        // The configured Endpoint has no trailing slash, and /v1/events is still appended once.
        Assert.All(handler.Requests, r => Assert.Equal(("http://ingest.test/v1/events", "Bearer config-key"),
            (r.Url, r.Authorization)));
        Assert.All(handler.Events, e => Assert.Equal("shop@2.0.0", e.GetProperty("release").GetString()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task CaptureException_CarriesOptionsAndSourceContext(bool includeSourceContext)
    {
        Exception caught;
        try { throw new InvalidOperationException("Order 7 disappeared"); }
        catch (Exception thrown) { caught = thrown; }

        // The exception is thrown and caught first so that it has a stack trace whose first frame
        // lies in this method.
        var handler = await Run(m => m.CaptureException(caught, new CaptureOptions
        {
            Level = " Critical ",
            Tags = new() { ["area"] = "checkout" },
            Context = new() { ["orderId"] = 7 },
            Fingerprint = new() { "orders", "missing" },
            UserId = "user-1",
        }), o => o.IncludeSourceContext = includeSourceContext);

        var e = Assert.Single(handler.Events);
        // The padded, capitalized " Critical " is expected to normalize to fatal, and the Level
        // option replaces the exception's default error level.
        Assert.Equal(("fatal", true, "checkout", 7, "user-1"), (e.GetProperty("level").GetString(),
            e.GetProperty("manual").GetBoolean(), e.GetProperty("tags").GetProperty("area").GetString(),
            e.GetProperty("context").GetProperty("orderId").GetInt32(),
            e.GetProperty("user").GetProperty("id").GetString()));
        Assert.Equal(["orders", "missing"], e.GetProperty("fingerprint").EnumerateArray().Select(f => f.GetString()));
        var exception = e.GetProperty("exception");
        Assert.Equal("System.InvalidOperationException", exception.GetProperty("type").GetString());
        var frame = exception.GetProperty("frames")[0];
        Assert.True(frame.GetProperty("in_app").GetBoolean());
        // context_line is present only when IncludeSourceContext is on, and then holds the source
        // line of the throw, which contains the message text.
        Assert.Equal(includeSourceContext, frame.TryGetProperty("context_line", out var line));
        if (includeSourceContext) Assert.Contains("Order 7 disappeared", line.GetString());
    }

    [Fact]
    public async Task CaptureException_WithoutLevel_IsError()
    {
        // No options are passed, so nothing overrides the level.
        var handler = await Run(m => m.CaptureException(new Exception("boom")));

        Assert.Equal("error", Assert.Single(handler.Events).GetProperty("level").GetString());
    }

    [Fact]
    public async Task CaptureMessage_NormalizesTheLevel()
    {
        // The padded " WARN " normalizes to warning, and a message capture is marked manual just
        // as an exception capture is.
        var handler = await Run(m => m.CaptureMessage("disk almost full", " WARN "));

        var e = Assert.Single(handler.Events);
        Assert.Equal(("disk almost full", "warning", true), (e.GetProperty("message").GetString(),
            e.GetProperty("level").GetString(), e.GetProperty("manual").GetBoolean()));
    }

    [Fact]
    public async Task Delivery_PostsBatchesOfBatchSize_AndDrainsTheQueueOnStop()
    {
        // Five messages with BatchSize 2 drain as 2 + 2 + 1, which makes three posts.
        var handler = await Run(m =>
        {
            for (var i = 0; i < 5; i++) m.CaptureMessage("m" + i);
        }, o => o.BatchSize = 2);

        Assert.Equal(3, handler.Requests.Count);
        Assert.All(handler.Requests, r => Assert.Equal(("http://ingest.test/v1/events", "Bearer test-key", "application/json"),
            (r.Url, r.Authorization, r.ContentType)));
        // The messages are sorted before the check, so it holds whichever batch each one landed
        // in.
        Assert.Equal(["m0", "m1", "m2", "m3", "m4"],
            handler.Events.Select(e => e.GetProperty("message").GetString()).Order());
    }

    [Fact]
    public async Task Scrubbing_RedactsSensitiveKeysAndCards_ClipsTexts_PlaceholdersUnknownTypes()
    {
        // A card number is followed by 9000 x characters; the card must become [redacted] and the
        // text must be clipped to EventBuilder.MaxMessage.
        var handler = await Run(m => m.CaptureMessage("card 4111 1111 1111 1111 " + new string('x', 9000), "info",
            new CaptureOptions
            {
                Context = new() { ["password"] = "hunter2", ["nested"] = new List<object> { new Uri("http://a.test/"), new Version(1, 2) } },
                Tags = new() { ["api_key"] = "abc" },
            }));

        var e = Assert.Single(handler.Events);
        var message = e.GetProperty("message").GetString()!;
        Assert.StartsWith("card [redacted] xxx", message);
        Assert.Equal(EventBuilder.MaxMessage, message.Length);
        Assert.Equal("[redacted]", e.GetProperty("context").GetProperty("password").GetString());
        // A Uri is written as its string, while a Version becomes a [type: Version] placeholder.
        Assert.Equal(["http://a.test/", "[type: Version]"],
            e.GetProperty("context").GetProperty("nested").EnumerateArray().Select(v => v.GetString()));
        // Tags are checked by key as context is, so api_key is redacted.
        Assert.Equal("[redacted]", e.GetProperty("tags").GetProperty("api_key").GetString());
    }

    [Theory]
    [InlineData(503)]
    [InlineData(429)]
    [InlineData(0)] // no answer within RequestTimeout
    public async Task Delivery_RetriesTheSameBatch_AfterATransientFailure(int first)
    {
        var handler = new RecordingHandler();
        // Only the first post fails; the retry gets the handler's default 202.
        handler.Answers.Enqueue(first);
        var watch = Stopwatch.StartNew();

        // The 300 ms RequestTimeout lets the hanging case, answer 0, time out quickly; the sender
        // then waits its 200 ms RetryPause before trying again.
        await Run(m => m.CaptureMessage("retry me"), o => o.RequestTimeout = TimeSpan.FromMilliseconds(300), handler);

        Assert.Equal(2, handler.Requests.Count);
        // The retry resends the same body, because SendAsync serializes the batch once, before its
        // retry loop.
        Assert.Equal(handler.Requests[0].Body, handler.Requests[1].Body);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
    }

    [Theory]
    [InlineData(401, 1)] // refused: dropped at once
    [InlineData(500, 3)] // still failing: 1 + MaxRetries tries
    public async Task Delivery_DropsABatch_RefusedOrOutOfRetries_AndGoesOn(int status, int tries)
    {
        var handler = new RecordingHandler();
        // For 401 both messages are refused after one try each, making two posts. For 500 the
        // first message uses all three failing answers (1 + MaxRetries 2) and the second gets 202,
        // making four.
        for (var i = 0; i < 3; i++) handler.Answers.Enqueue(status);

        await Run(m =>
        {
            m.CaptureMessage("first");
            m.CaptureMessage("second");
        }, o => (o.MaxRetries, o.BatchSize) = (2, 1), handler);

        Assert.Equal(tries + 1, handler.Requests.Count);
        // The last post carries the second message, so the sender went on after dropping the first
        // batch.
        Assert.Equal("second", handler.Events[^1].GetProperty("message").GetString());
    }

    [Fact]
    public async Task Stop_GivesUpAfterShutdownTimeout()
    {
        var handler = new RecordingHandler();
        // Answer 0 hangs until cancelled; with a 60 s RequestTimeout, only the 1 s
        // ShutdownTimeout, acting through the abort token, can end it.
        handler.Answers.Enqueue(0);
        var watch = Stopwatch.StartNew();

        await Run(m => m.CaptureMessage("never answered"), o =>
        {
            o.RequestTimeout = TimeSpan.FromSeconds(60);
            o.ShutdownTimeout = TimeSpan.FromSeconds(1);
        }, handler);

        // No retry follows: once the abort token is cancelled, the catch filter in SendAsync lets
        // the cancellation end the sender instead.
        Assert.Single(handler.Requests);
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Each row turns the monitor off in a different way: disabled, no key, an ftp endpoint, or an
    /// endpoint without a scheme.
    /// </summary>
    [Theory]
    [InlineData(false, "k", "http://ingest.test")]
    [InlineData(true, null, "http://ingest.test")]
    [InlineData(true, "k", "ftp://ingest.test")]
    [InlineData(true, "k", "ingest.test")]
    public async Task InactiveOptions_CaptureAndSendNothing(bool enabled, string? key, string endpoint)
    {
        var handler = await Run(m =>
        {
            m.CaptureMessage("quiet");
            m.CaptureException(new Exception("quiet"));
        }, o => (o.Enabled, o.Key, o.Endpoint) = (enabled, key, endpoint));

        Assert.Empty(handler.Requests);
    }

    [Fact]
    public async Task FullQueue_DropsTheNewEvent()
    {
        var handler = new RecordingHandler();
        // Capturing before StartAsync leaves the queue unread, so with capacity 1 the second
        // capture finds no room and is dropped; starting and then stopping sends the one event
        // that was kept.
        using var host = Build(handler, o => o.QueueCapacity = 1);
        var monitor = host.Services.GetRequiredService<ITalnenixMonitor>();

        monitor.CaptureMessage("kept");
        monitor.CaptureException(new Exception("dropped"));
        await host.StartAsync();
        await host.StopAsync();

        Assert.Equal("kept", Assert.Single(handler.Events).GetProperty("message").GetString());
    }

    [Fact]
    public async Task Capture_NeverThrowsIntoTheCaller()
    {
        // The null exception must not escape the call, and no event is sent for it.
        var handler = await Run(m => m.CaptureException(null!));

        Assert.Empty(handler.Requests);
    }
}
