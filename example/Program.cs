/*
 * The relay check compares the access ID against the secret that arrived in the same hello. It
 * answers with the hello's attempt ID so the host can pair the response with that attempt.
 */
using System.Text;
using FluxDesk.RelayProtocol;

// Plays the host and the relay through one handshake, printing each step.
var hostSecret = args.Length > 0 ? args[0] : RelayAccessId.GenerateHostSecret();
Console.WriteLine($"host secret: {hostSecret}");

var accessId = RelayAccessId.FromHostSecret(hostSecret);
Console.WriteLine($"access ID:   {RelayAccessId.Format(accessId)}");

var hello = new RelayHello(
    RelayProtocol.CurrentVersion, accessId, RelayRole.Host, RelayChannel.Control, Guid.NewGuid(), hostSecret);
var payload = RelayProtocol.Serialize(hello);
Console.WriteLine($"host sends:  {Encoding.UTF8.GetString(payload)}");

var received = RelayProtocol.Deserialize<RelayHello>(payload);
// A hello without a secret is checked against an empty string, so the match never receives null.
var status = RelayAccessId.MatchesHostSecret(received.AccessId, received.HostSecret ?? string.Empty)
    ? RelayStatus.Ready
    : RelayStatus.InvalidRequest;
var response = new RelayResponse(RelayProtocol.CurrentVersion, status, null, received.AttemptId);
Console.WriteLine($"relay sends: {Encoding.UTF8.GetString(RelayProtocol.Serialize(response))}");
