/*
 * Defines the handshake message a relay connection opens with, plus its role and channel enums.
 */
namespace FluxDesk.RelayProtocol;

public enum RelayRole
{
    Host = 1,
    Viewer = 2
}

public enum RelayChannel
{
    Control = 1,
    Video = 2
}

public sealed record RelayHello(
    int Version,
    string AccessId,
    RelayRole Role,
    RelayChannel Channel,
    Guid AttemptId,
    string? HostSecret = null);
