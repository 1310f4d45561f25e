/*
 * Tests the request middleware end to end. Each case builds a web app on a test server whose
 * outgoing posts go to a RecordingHandler, serves one request, and stops the app so the sender
 * drains its queue before the events are read. The cases cover the request context on an unhandled
 * exception, a single report whichever side of the exception handler the monitor sits, a pipeline
 * with no registered monitor, and cancelled requests.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace TALNENIX.Monitor.Tests;

public class MiddlewareTests
{
    // Serves one request through a test server with the given pipeline and returns what was posted.
    private static async Task<(RecordingHandler Handler, HttpStatusCode? Status)> Serve(
        Action<WebApplication> pipeline, string path, bool register = true)
    {
        var handler = new RecordingHandler();
        // The Staging environment name is what the first test expects to find in the event's
        // context.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { EnvironmentName = "Staging" });
        builder.WebHost.UseTestServer();
        // The sender picks up this handler, so its posts are recorded rather than sent.
        builder.Services.AddSingleton<HttpMessageHandler>(handler);
        if (register)
            builder.Services.AddTalnenixMonitor(o => (o.Endpoint, o.Key) = ("http://ingest.test", "test-key"));
        await using var app = builder.Build();
        pipeline(app);
        await app.StartAsync();

        HttpStatusCode? status = null;
        try { status = (await app.GetTestClient().GetAsync(path)).StatusCode; }
        catch (InvalidOperationException) { /* the test server hands the unhandled exception on */ }

        // Stopping the app stops the hosted sender, which sends what is still queued before the
        // handler is read.
        await app.StopAsync();
        return (handler, status);
    }

    private static void ThrowingEndpoints(WebApplication app)
    {
        app.MapGet("/orders/{id}", string (string id) =>
            throw new InvalidOperationException("Order " + id, new ArgumentException("inner")));
        app.MapGet("/error", () => "handled");
    }

    [Fact]
    public async Task UnhandledRequestException_IsReportedWithRequestContext()
    {
        var (handler, _) = await Serve(app =>
        {
            app.UseTalnenixMonitor();
            ThrowingEndpoints(app);
        }, "/orders/7");

        var e = Assert.Single(handler.Events);
        // A manual value of false marks a report made by the middleware rather than by a capture
        // call.
        Assert.False(e.GetProperty("manual").GetBoolean());
        var exception = e.GetProperty("exception");
        Assert.Equal(("System.InvalidOperationException", "Order 7", "System.ArgumentException"),
            (exception.GetProperty("type").GetString(), exception.GetProperty("message").GetString(),
                exception.GetProperty("inner")[0].GetProperty("type").GetString()));
        Assert.NotEqual(0, exception.GetProperty("frames").GetArrayLength());
        var context = e.GetProperty("context");
        // The route is the endpoint's template, not the requested path /orders/7.
        Assert.Equal(("GET", 500, "/orders/{id}", "Staging"), (context.GetProperty("method").GetString(),
            context.GetProperty("statusCode").GetInt32(), context.GetProperty("route").GetString(),
            context.GetProperty("environment").GetString()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ExceptionHandledDownstream_IsReportedOnce(bool monitorFirst)
    {
        // In both orders the exception handler turns the throw into a 500, and exactly one event
        // must arrive, so the exception is neither missed nor reported twice.
        var (handler, status) = await Serve(app =>
        {
            if (monitorFirst) app.UseTalnenixMonitor();
            app.UseExceptionHandler("/error");
            if (!monitorFirst) app.UseTalnenixMonitor();
            ThrowingEndpoints(app);
        }, "/orders/7");

        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal("Order 7", Assert.Single(handler.Events).GetProperty("exception").GetProperty("message").GetString());
    }

    [Fact]
    public async Task WithoutARegisteredMonitor_UseTalnenixMonitorAddsNothing()
    {
        var (handler, status) = await Serve(app =>
        {
            app.UseTalnenixMonitor();
            app.MapGet("/", () => "ok");
        }, "/", register: false);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Empty(handler.Requests);
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public async Task CancelledRequest_IsReportedOnlyWhenTheClientDidNotAbort(bool aborted, int reported)
    {
        var handler = new RecordingHandler();
        using var host = MonitorTests.Build(handler);
        await host.StartAsync();
        // The middleware is built directly around a next step that always throws
        // OperationCanceledException, with the monitor taken from a host built by
        // MonitorTests.Build.
        var middleware = new TalnenixMonitorMiddleware(_ => throw new OperationCanceledException(),
            host.Services.GetRequiredService<TalnenixMonitor>());

        await Assert.ThrowsAsync<OperationCanceledException>(() =>
            middleware.InvokeAsync(new DefaultHttpContext { RequestAborted = new CancellationToken(aborted) }));
        await host.StopAsync();

        Assert.Equal(reported, handler.Events.Count);
    }
}
