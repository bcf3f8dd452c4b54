/*
 * Checks the relay protocol's JSON wire format and its access ID scheme. Serialization writes
 * camelCase names and enum names. Deserialization also accepts other name casing and integer
 * enums, but refuses a bare null. Access ID tests pin fixed derivations from 64-digit hex secrets,
 * in either case. They also cover normalization of look-alike letters and separators and the
 * hyphenated 5-5-5-5-6 layout. Each Try method reports failure with string.Empty, where its
 * counterpart throws FormatException.
 */
using System.Text;
using FluxDesk.RelayProtocol;
using Xunit;

namespace FluxDesk.RelayProtocol.Tests;

public class RelayProtocolTests
{
    private const string Zeros = "0000000000000000000000000000000000000000000000000000000000000000";
    /// <summary>
    /// DigitsId is the 26-character ID the derivation theory pins for Digits, in either letter
    /// case.
    /// </summary>
    private const string Digits = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string DigitsId = "84XAY4W9Y7NXDDXW8X201NY5V1";

    /// <summary>
    /// Turns hand-written JSON into UTF-8 bytes, so tests can feed payloads that Serialize would
    /// never produce.
    /// </summary>
    private static T Read<T>(string json) => RelayProtocol.Deserialize<T>(Encoding.UTF8.GetBytes(json));

    [Fact]
    public void SerializeWritesCamelCaseNamesAndEnums()
    {
        var attemptId = Guid.NewGuid();
        var json = Encoding.UTF8.GetString(RelayProtocol.Serialize(
            new RelayResponse(1, RelayStatus.CapacityExceeded, "full", attemptId)));

        // The literal also fixes the property order and the Guid's default lowercase hyphenated
        // text.
        Assert.Equal($"{{\"version\":1,\"status\":\"capacityExceeded\",\"message\":\"full\",\"attemptId\":\"{attemptId}\"}}", json);
        Assert.Contains("\"role\":\"host\"", Encoding.UTF8.GetString(RelayProtocol.Serialize(
            new RelayHello(1, DigitsId, RelayRole.Host, RelayChannel.Control, attemptId))));
    }

    [Fact]
    public void DeserializeRoundTripsHello()
    {
        var hello = new RelayHello(1, DigitsId, RelayRole.Viewer, RelayChannel.Video, Guid.NewGuid(), Digits);

        Assert.Equal(hello, RelayProtocol.Deserialize<RelayHello>(RelayProtocol.Serialize(hello)));
    }

    [Fact]
    public void DeserializeTakesIntegerEnumsOtherCaseNamesAndOmittedSecret()
    {
        // Mixed-case keys, the integer 2 for the role and a missing hostSecret all still parse; 2
        // reads as Viewer.
        var hello = Read<RelayHello>(
            $"{{\"VERSION\":1,\"AccessId\":\"X\",\"role\":2,\"channel\":\"video\",\"attemptId\":\"{Guid.Empty}\"}}");

        // Record equality also checks that the omitted HostSecret came back null.
        Assert.Equal(new RelayHello(1, "X", RelayRole.Viewer, RelayChannel.Video, Guid.Empty), hello);
    }

    [Fact]
    public void DeserializeRefusesJsonNull()
    {
        // System.Text.Json reads a literal null as a null reference; Deserialize must throw
        // InvalidDataException instead.
        Assert.Throws<InvalidDataException>(() => Read<RelayResponse>("null"));
    }

    [Fact]
    public void GenerateMakesNormalizedRandomIds()
    {
        var first = RelayAccessId.Generate();

        Assert.Equal(first, RelayAccessId.Normalize(first));
        // Two consecutive IDs differing only suggests randomness, since a collision is possible
        // but unlikely.
        Assert.NotEqual(first, RelayAccessId.Generate());
    }

    [Fact]
    public void GenerateHostSecretMakesRandomUppercaseHex()
    {
        var secret = RelayAccessId.GenerateHostSecret();

        Assert.Matches("^[0-9A-F]{64}$", secret);
        Assert.NotEqual(secret, RelayAccessId.GenerateHostSecret());
    }

    [Theory]
    [InlineData(Zeros, "68TDR2XQCF1BEZE08QM5E2KKGA")]
    [InlineData(Digits, DigitsId)]
    [InlineData("0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF", DigitsId)]
    public void FromHostSecretDerivesCheckValues(string secret, string expected)
    {
        // The Try form and the throwing form must yield the same ID.
        Assert.True(RelayAccessId.TryFromHostSecret(secret, out var accessId));
        Assert.Equal(expected, accessId);
        Assert.Equal(expected, RelayAccessId.FromHostSecret(secret));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(Zeros + "0")]
    [InlineData("g123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
    [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdeg")]
    public void FromHostSecretRefusesMalformedSecrets(string? secret)
    {
        Assert.False(RelayAccessId.TryFromHostSecret(secret!, out var accessId));
        Assert.Equal(string.Empty, accessId);
        Assert.Throws<FormatException>(() => RelayAccessId.FromHostSecret(secret!));
    }

    /// <summary>
    /// Rows cover a hyphenated ID, lowercase with o for 0, an ID from another secret, a
    /// 25-character ID and a short secret.
    /// </summary>
    [Theory]
    [InlineData("84XAY-4W9Y7-NXDDX-W8X20-1NY5V1", Digits, true)]
    [InlineData("84xay4w9y7nxddxw8x2o1ny5v1", Digits, true)]
    [InlineData("68TDR2XQCF1BEZE08QM5E2KKGA", Digits, false)]
    [InlineData("84XAY4W9Y7NXDDXW8X201NY5V", Digits, false)]
    [InlineData(DigitsId, "0123", false)]
    public void MatchesHostSecretComparesTheDerivedId(string accessId, string secret, bool expected)
    {
        // Matching must normalize the ID first and return false, not throw, on bad input.
        Assert.Equal(expected, RelayAccessId.MatchesHostSecret(accessId, secret));
    }

    [Fact]
    public void NormalizeMapsLookAlikesAndDropsSeparators()
    {
        Assert.True(RelayAccessId.TryNormalize("o1il2-3456 789ab-cdefg-hjkmn-pq", out var normalized));
        Assert.Equal("011123456789ABCDEFGHJKMNPQ", normalized);
    }

    [Theory]
    [InlineData("   ")]
    [InlineData("0123456789ABCDEFGHJKMNPQR")]
    [InlineData("0123456789ABCDEFGHJKMNPQRST")]
    [InlineData("0123456789ABCDEFGHJKMNPQRU")]
    public void NormalizeRefusesMalformedIds(string accessId)
    {
        Assert.False(RelayAccessId.TryNormalize(accessId, out var normalized));
        Assert.Equal(string.Empty, normalized);
        Assert.Throws<FormatException>(() => RelayAccessId.Normalize(accessId));
        // Format throws for each input that Normalize refuses.
        Assert.Throws<FormatException>(() => RelayAccessId.Format(accessId));
    }

    [Fact]
    public void FormatGroupsFiveFiveFiveFiveSix()
    {
        // The input mixes case, spaces, o for 0 and l for 1, so Format normalizes before inserting
        // hyphens.
        Assert.Equal("84XAY-4W9Y7-NXDDX-W8X20-1NY5V1", RelayAccessId.Format("84xay 4w9y7 nxddx w8x2o lny5v1"));
    }
}
