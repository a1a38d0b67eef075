/*
 * An immutable snapshot of an add-on's background service, built through static factories that set
 * State plus only the fields belonging to that state. Stopped and Starting are properties that
 * build a new instance on every read, so two reads give distinct objects that are still equal
 * under record value equality. Running records the process id, start time and optional endpoint.
 * Error records only a message.
 */
namespace Shell.Core.Models;

/// <summary>
/// Represents the status of a plugin's backend service.
/// </summary>
public record ServiceStatus
{
    /// <summary>Current service state.</summary>
    public ServiceState State { get; init; }

    /// <summary>Process ID if running.</summary>
    public int? ProcessId { get; init; }

    /// <summary>Time when service started.</summary>
    public DateTime? StartTime { get; init; }

    /// <summary>Service endpoint.</summary>
    public string? Endpoint { get; init; }

    /// <summary>Error message if applicable.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Additional status details.</summary>
    public IReadOnlyDictionary<string, string>? Details { get; init; }

    /// <summary>
    /// Creates a stopped status.
    /// </summary>
    public static ServiceStatus Stopped => new() { State = ServiceState.Stopped };

    /// <summary>
    /// Creates a starting status.
    /// </summary>
    public static ServiceStatus Starting => new() { State = ServiceState.Starting };

    /// <summary>
    /// Creates a running status.
    /// </summary>
    public static ServiceStatus Running(int processId, DateTime startTime, string? endpoint = null)
    {
        // ErrorMessage and Details stay null here, so a running status never carries an error
        // text.
        return new ServiceStatus
        {
            State = ServiceState.Running,
            ProcessId = processId,
            StartTime = startTime,
            Endpoint = endpoint
        };
    }

    /// <summary>
    /// Creates an error status.
    /// </summary>
    public static ServiceStatus Error(string message)
    {
        // ProcessId, StartTime and Endpoint stay null, and the message is stored exactly as
        // passed, including an empty string.
        return new ServiceStatus
        {
            State = ServiceState.Error,
            ErrorMessage = message
        };
    }
}
