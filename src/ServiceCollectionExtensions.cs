using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TALNENIX.Monitor;

/// <summary>
/// <c>IServiceCollection</c> registration for TALNENIX Monitor.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers TALNENIX Monitor from code. The <paramref name="configure"/> callback runs against
    /// <see cref="TalnenixMonitorOptions"/>.
    /// </summary>
    /// <example>
    /// <code>
    /// builder.Services.AddTalnenixMonitor(options =>
    /// {
    ///     options.Endpoint = "https://talnenix.example";
    ///     options.Key = "public-key";
    ///     options.Release = "cookbook-api@1.4.2";
    /// });
    /// </code>
    /// </example>
    public static IServiceCollection AddTalnenixMonitor(
        this IServiceCollection services,
        Action<TalnenixMonitorOptions> configure)
    {
        if (services is null) throw new ArgumentNullException(nameof(services));
        if (configure is null) throw new ArgumentNullException(nameof(configure));

        services.AddOptions<TalnenixMonitorOptions>().Configure(configure);
        return Register(services);
    }

    /// <summary>
    /// Registers TALNENIX Monitor from the <c>TalnenixMonitor</c> section of
    /// <paramref name="configuration"/>.
    /// </summary>
    /// <example>
    /// <code>
    /// builder.Services.AddTalnenixMonitor(builder.Configuration);
    ///
    /// // appsettings.json:
    /// //   "TalnenixMonitor": { "Endpoint": "https://talnenix.example", "Key": "public-key" }
    /// </code>
    /// </example>
    public static IServiceCollection AddTalnenixMonitor(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        if (services is null) throw new ArgumentNullException(nameof(services));
        if (configuration is null) throw new ArgumentNullException(nameof(configuration));

        services.AddOptions<TalnenixMonitorOptions>()
            .Bind(configuration.GetSection("TalnenixMonitor"));

        return Register(services);
    }

    private static IServiceCollection Register(IServiceCollection services)
    {
        // Exactly once per container: a second call would add a second sender.
        if (services.Any(d => d.ServiceType == typeof(TalnenixMonitor)))
            return services;

        // The options object is registered as its own singleton so the defaulted release is shared
        // by every consumer.
        services.TryAddSingleton(sp =>
        {
            var options = sp.GetRequiredService<IOptions<TalnenixMonitorOptions>>().Value;

            // Without a configured release, the entry assembly's informational version is used,
            // trimmed at the build metadata so one deploy is not split per commit.
            options.Release ??= EntryRelease();
            return options;
        });
        // The queue capacity is read once when the queue is first resolved; later option changes
        // do not resize it.
        services.TryAddSingleton(sp =>
            new EventQueue(sp.GetRequiredService<TalnenixMonitorOptions>().QueueCapacity));

        services.TryAddSingleton(sp => new TalnenixMonitor(
            sp.GetRequiredService<TalnenixMonitorOptions>(),
            sp.GetRequiredService<EventQueue>(),
            sp.GetService<ILoggerFactory>()?.CreateLogger("TALNENIX.Monitor")));
        // The interface forwards to the concrete singleton so both resolve to the same instance.
        services.TryAddSingleton<ITalnenixMonitor>(sp => sp.GetRequiredService<TalnenixMonitor>());

        // The sender runs as a hosted service registered as a singleton.
        services.AddSingleton<IHostedService>(sp => new EventSender(
            sp.GetRequiredService<EventQueue>(),
            sp.GetRequiredService<TalnenixMonitorOptions>(),
            sp.GetService<HttpMessageHandler>(),
            sp.GetService<ILoggerFactory>()?.CreateLogger("TALNENIX.Monitor")));

        return services;
    }

    private static string? EntryRelease()
    {
        try
        {
            var informational = Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;

            if (string.IsNullOrWhiteSpace(informational)) return null;

            var plus = informational.IndexOf('+');
            // A leading '+' gives plus zero, so the whole string is kept, e.g. "1.4.2+abc123"
            // becomes "1.4.2".
            return plus > 0 ? informational[..plus] : informational;
        }
        catch
        {
            // Any failure reading the attribute leaves the release unset rather than failing
            // startup.
            return null;
        }
    }
}
