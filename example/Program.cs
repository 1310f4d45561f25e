/*
 * Wires the monitor into a minimal web app with three ways to report: an endpoint that throws for
 * the middleware to report, an exception captured by hand with options, and a message whose level
 * comes from the query string.
 */
using TALNENIX.Monitor;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddTalnenixMonitor(builder.Configuration);

var app = builder.Build();
app.UseTalnenixMonitor();

// Unhandled: the middleware reports it with the method, status code, route and environment.
app.MapGet("/orders/{id}", string (string id) => throw new InvalidOperationException($"Order {id} disappeared"));

app.MapGet("/checkout", (ITalnenixMonitor monitor) =>
{
    monitor.CaptureException(new InvalidOperationException("Payment declined"), new CaptureOptions
    {
        Level = "warning",
        Tags = new() { ["area"] = "checkout" },
        Context = new() { ["cartItems"] = 3, ["password"] = "hunter2" },
        UserId = "user-42",
    });
    return "reported";
});

app.MapGet("/message", (ITalnenixMonitor monitor, string? level) =>
{
    // Without a level query value the message goes out as info.
    monitor.CaptureMessage("Stock is running low", level ?? "info");
    return "sent";
});

app.Run();
