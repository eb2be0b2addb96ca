/*
 * Constructor chaining decides which shared members are set. Each overload that takes a logger
 * passes through the logger-only constructor, and the factory-only overload leaves the logger
 * null.
 */
using Landanix.Plugin.Telemetry.Model;

namespace Landanix.Plugin.Common;

/// <summary>
/// Logging, telemetry and the HTTP client factory shared by the services. The logger and telemetry
/// may be absent; their calls then do nothing.
/// </summary>
public abstract class GenericServiceBase<T>
{
    private readonly ILogger<T> logger;

    protected GenericServiceBase(ILogger<T> logger) => this.logger = logger;

    /// <summary>
    /// With this overload the logger stays null, so each Log helper does nothing.
    /// </summary>
    protected GenericServiceBase(IHttpClientFactory httpClientFactory) => HttpClientFactory = httpClientFactory;

    protected GenericServiceBase(ILogger<T> logger, IHttpClientFactory httpClientFactory) : this(logger) => HttpClientFactory = httpClientFactory;

    protected GenericServiceBase(ILogger<T> logger, TelemetryData telemetryData) : this(logger) => TelemetryData = telemetryData;

    protected GenericServiceBase(ILogger<T> logger, TelemetryData telemetryData, IHttpClientFactory httpClientFactory) : this(logger, telemetryData) => HttpClientFactory = httpClientFactory;

    /// <summary>
    /// Only the overloads that take a factory set this, so it stays null otherwise.
    /// </summary>
    protected IHttpClientFactory HttpClientFactory { get; }

    protected TelemetryData TelemetryData { get; }

    protected void LogDebug(string message) => logger?.LogDebug(message);

    protected void LogInformation(string message) => logger?.LogInformation(message);

    protected void LogWarning(string message) => logger?.LogWarning(message);

    /// <summary>
    /// The exception goes first because the logger's extension method takes it before the message,
    /// and a null exception logs only the message.
    /// </summary>
    protected void LogError(string message, Exception exception = null) => logger?.LogError(exception, message);

    protected void AddOrUpdateTelemetryErrors(string message, string stackTrace) => TelemetryData?.AddOrUpdateTelemetryErrors(message, stackTrace);
}
