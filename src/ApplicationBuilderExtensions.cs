using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace TALNENIX.Monitor;

/// <summary>Mounts TALNENIX.Monitor in an <see cref="IApplicationBuilder"/> pipeline.</summary>
public static class ApplicationBuilderExtensions
{
    /// <summary>
    /// Adds the turn-key middleware that reports unhandled request exceptions. Place it once, close to
    /// the top. No-op when no <see cref="TalnenixMonitor"/> is registered.
    /// </summary>
    public static IApplicationBuilder UseTalnenixMonitor(this IApplicationBuilder app)
    {
        if (app is null) throw new ArgumentNullException(nameof(app));

        // The middleware is added only when a monitor is resolvable, since the middleware
        // constructor needs one injected.
        if (app.ApplicationServices.GetService<TalnenixMonitor>() is null)
            return app;

        // UseMiddleware builds one instance for the app, so the middleware's fields are shared
        // across requests.
        return app.UseMiddleware<TalnenixMonitorMiddleware>();
    }
}
