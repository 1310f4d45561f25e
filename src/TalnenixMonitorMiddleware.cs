using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Hosting;

namespace TALNENIX.Monitor;

/// <summary>
/// Turn-key middleware: captures unhandled request exceptions with the request's method, status code,
/// route and environment. Install with <c>app.UseTalnenixMonitor()</c>.
/// </summary>
public sealed class TalnenixMonitorMiddleware
{
    private readonly RequestDelegate _next;
    private readonly TalnenixMonitor _monitor;
    private readonly string? _environment;
    /// <summary>Marks the exception already reported for this request so it is never reported twice.</summary>
    private const string ReportedKey = "TALNENIX.Monitor.Reported";

    public TalnenixMonitorMiddleware(RequestDelegate next, TalnenixMonitor monitor,
        IHostEnvironment? environment = null)
    {
        _next = next;
        _monitor = monitor;
        _environment = environment?.EnvironmentName;
    }

    public async Task InvokeAsync(HttpContext httpContext)
    {
        try
        {
            await _next(httpContext).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (httpContext.RequestAborted.IsCancellationRequested)
        {
            // Client navigated away mid-request — a normal teardown, not a failure.
            throw;
        }
        catch (Exception e)
        {
            // Reported before rethrowing so outer handlers still see the original exception.
            Report(httpContext, e, fromHandler: false);
            throw;
        }

        // An exception already handled by an exception handler further down the pipeline is exposed
        // through IExceptionHandlerFeature; report it here, unless the client aborted the request.
        try
        {
            // Runs only after _next returned normally, meaning a downstream handler caught the
            // exception and stored it in the feature.
            if (httpContext.Features.Get<IExceptionHandlerFeature>()?.Error is { } handled
                && (handled is not OperationCanceledException || !httpContext.RequestAborted.IsCancellationRequested))
                Report(httpContext, handled, fromHandler: true);
        }
        catch
        {
            // Never destabilize the app over telemetry.
        }
    }

    private void Report(HttpContext httpContext, Exception exception, bool fromHandler)
    {
        try
        {
            // Reference check on the stored exception stops double reporting when this middleware
            // is mounted more than once or sees the same error again through the handler feature.
            if (httpContext.Items.TryGetValue(ReportedKey, out var seen) && ReferenceEquals(seen, exception))
                return;
            httpContext.Items[ReportedKey] = exception;

            var context = new Dictionary<string, object?>
            {
                ["method"] = httpContext.Request.Method,
                ["statusCode"] = httpContext.Response.StatusCode >= 400 ? httpContext.Response.StatusCode : 500,
            };
            // The route is taken only for exceptions that reached here directly; for handled ones
            // the endpoint may be the handler's re-executed one.
            if (!fromHandler && httpContext.GetEndpoint() is RouteEndpoint route
                && route.RoutePattern.RawText is { } pattern)
            {
                context["route"] = pattern;
            }
            if (!string.IsNullOrEmpty(_environment))
                context["environment"] = _environment;

            _monitor.Capture(exception, new CaptureOptions { Context = context }, manual: false);
        }
        catch
        {
            // Fail open: reporting must never throw into the request pipeline.
        }
    }
}
