namespace CalneVia.Contracts.Models;

/// <summary>
/// Application-wide constants for CalneVia.
/// </summary>
public abstract class AppConstants
{
    /// <summary>
    /// Header key for correlation ID.
    /// </summary>
    public const string CorrelationHeaderKey = "X-Correlation-ID";

    /// <summary>
    /// Logger scope key for correlation ID.
    /// </summary>
    public const string CorrelationLoggerKey = "CorrelationId";

    /// <summary>
    /// Header key for invoked by.
    /// </summary>
    public const string InvokedByHeaderKey = "X-InvokedBy";

    /// <summary>
    /// Default value for invoked by header.
    /// </summary>
    public const string DefaultInvokedByHeaderValue = "User";

    /// <summary>
    /// Logger scope key for invoked by.
    /// </summary>
    public const string InvokedByLoggerKey = "InvokedBy";

    /// <summary>
    /// Service name.
    /// </summary>
    public const string ServiceName = "CalneVia";
}
