using System;

namespace TALNENIX.Monitor;

/// <summary>
/// TALNENIX Monitor's two reporting entry points.
/// </summary>
public interface ITalnenixMonitor
{
    /// <summary>
    /// Reports a raised (and recovered) exception.
    /// </summary>
    /// <example>
    /// <code>
    /// var order = _orders.Find(id);
    ///
    /// if (order is null)
    /// {
    ///     _monitor.CaptureException(new InvalidOperationException($"Order {id} disappeared"),
    ///         new CaptureOptions
    ///         {
    ///             Level = "fatal",
    ///             Tags = new() { ["area"] = "checkout" },
    ///         });
    /// }
    /// </code>
    /// </example>
    void CaptureException(Exception exception, CaptureOptions? options = null);

    /// <summary>
    /// Reports a message at the given level.
    /// </summary>
    void CaptureMessage(string message, string level = "info", CaptureOptions? options = null);
}
