namespace FluxDesk.RelayProtocol;

public enum RelayStatus
{
    Ready = 1,
    InvalidRequest = 2,
    NotFound = 3,
    Busy = 4,
    CapacityExceeded = 5,
    TimedOut = 6
}

/// <summary>
/// A status, an optional message, and the attempt ID the reply refers to.
/// </summary>
public sealed record RelayResponse(
    int Version,
    RelayStatus Status,
    string? Message,
    Guid AttemptId);
