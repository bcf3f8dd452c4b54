/*
 * Holds the shared JSON settings for relay messages and the rules for relay access IDs. An access
 * ID is 26 symbols from a 32-character alphabet. A host secret is 32 random bytes written as hex,
 * and the host's access ID is derived from it one way through SHA-256. MatchesHostSecret checks a
 * claimed ID against a secret: it normalizes the typed ID, derives the expected ID from the
 * secret, then compares the two in fixed time. Normalize and Format convert between user-typed and
 * grouped display forms.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FluxDesk.RelayProtocol;

public static class RelayProtocol
{
    public const int CurrentVersion = 1;
    public const int MaximumHandshakeBytes = 4096;
    public const int MaximumWebSocketChunkBytes = 65_536;
    public const string AdmissionHeaderName = "X-FluxDesk-Admission";
    public const string AdmissionMetadataName = "FluxDeskRelayAdmissionToken";
    /// <summary>
    /// Property names are written in camelCase and read case-insensitively. Enums are written as
    /// camelCase strings, so RelayRole.Viewer becomes "viewer", while reading also accepts the
    /// integer 2.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();

    public static byte[] Serialize<T>(T value)
        => JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);

    public static T Deserialize<T>(ReadOnlySpan<byte> payload)
    {
        var value = JsonSerializer.Deserialize<T>(payload, JsonOptions);
        // A JSON literal null deserializes without error, so it is rejected here rather than
        // handed back to callers.
        if (value is null)
        {
            throw new InvalidDataException($"Relay payload {typeof(T).Name} is empty.");
        }

        return value;
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };
    }
}

public static class RelayAccessId
{
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int SymbolCount = 26;
    private const int HostSecretByteCount = 32;

    public static string Generate()
    {
        Span<byte> entropy = stackalloc byte[SymbolCount];
        RandomNumberGenerator.Fill(entropy);
        Span<char> characters = stackalloc char[SymbolCount];
        for (var index = 0; index < characters.Length; index++)
        {
            // Masking to the low five bits gives an index from 0 to 31, and since 256 divides
            // evenly by 32 each symbol is equally likely.
            characters[index] = Alphabet[entropy[index] & 0x1F];
        }

        return new string(characters);
    }

    public static string GenerateHostSecret()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(HostSecretByteCount));

    public static string FromHostSecret(string hostSecret)
    {
        if (!TryFromHostSecret(hostSecret, out var accessId))
        {
            throw new FormatException("FluxDesk relay host secret has an invalid format.");
        }

        return accessId;
    }

    public static bool MatchesHostSecret(string accessId, string hostSecret)
    {
        // A badly formed ID or secret yields false rather than an exception.
        if (!TryNormalize(accessId, out var normalizedAccessId) ||
            !TryFromHostSecret(hostSecret, out var derivedAccessId))
        {
            return false;
        }

        Span<byte> provided = stackalloc byte[SymbolCount];
        Span<byte> derived = stackalloc byte[SymbolCount];
        for (var index = 0; index < SymbolCount; index++)
        {
            // Both strings contain only alphabet characters, so every char fits in a byte and the
            // checked casts do not throw.
            provided[index] = checked((byte)normalizedAccessId[index]);
            derived[index] = checked((byte)derivedAccessId[index]);
        }

        return CryptographicOperations.FixedTimeEquals(provided, derived);
    }

    public static bool TryFromHostSecret(string hostSecret, out string accessId)
    {
        accessId = string.Empty;
        // Only the exact hex length passes, 64 characters for 32 bytes.
        if (hostSecret is null || hostSecret.Length != HostSecretByteCount * 2)
        {
            return false;
        }

        Span<byte> secret = stackalloc byte[HostSecretByteCount];
        for (var index = 0; index < secret.Length; index++)
        {
            if (!TryDecodeHexNibble(hostSecret[2 * index], out var high) ||
                !TryDecodeHexNibble(hostSecret[2 * index + 1], out var low))
            {
                return false;
            }

            // For the pair "1F", high is 1 and low is 15, giving byte 0x1F, which is 31.
            secret[index] = (byte)((high << 4) | low);
        }

        // The access ID is public and the secret is not, so the ID is derived one way through
        // SHA-256 and masked to the alphabet as Generate does.
        Span<byte> digest = stackalloc byte[SHA256.HashSizeInBytes];
        SHA256.HashData(secret, digest);
        Span<char> characters = stackalloc char[SymbolCount];
        for (var index = 0; index < characters.Length; index++)
        {
            characters[index] = Alphabet[digest[index] & 0x1F];
        }

        accessId = new string(characters);
        return true;
    }

    private static bool TryDecodeHexNibble(char value, out int nibble)
    {
        if (value is >= '0' and <= '9')
        {
            nibble = value - '0';
            return true;
        }

        if (value is >= 'A' and <= 'F')
        {
            nibble = value - 'A' + 10;
            return true;
        }

        if (value is >= 'a' and <= 'f')
        {
            nibble = value - 'a' + 10;
            return true;
        }

        nibble = 0;
        return false;
    }

    public static string Format(string accessId)
    {
        var normalized = Normalize(accessId);
        // A 26-symbol ID is split into groups of 5, 5, 5, 5 and 6, joined by hyphens; TryNormalize
        // strips those hyphens again.
        return $"{normalized[..5]}-{normalized[5..10]}-{normalized[10..15]}-{normalized[15..20]}-{normalized[20..]}";
    }

    public static string Normalize(string accessId)
    {
        if (!TryNormalize(accessId, out var normalized))
        {
            throw new FormatException("Internet ID FluxDesk имеет неверный формат.");
        }

        return normalized;
    }

    public static bool TryNormalize(string accessId, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(accessId))
        {
            return false;
        }

        Span<char> characters = stackalloc char[SymbolCount];
        var count = 0;
        foreach (var source in accessId)
        {
            if (source is ' ' or '-')
            {
                continue;
            }

            var value = char.ToUpperInvariant(source) switch
            {
                'O' => '0',
                'I' or 'L' => '1',
                var character => character
            };
            // The count check stops input longer than 26 symbols before it overruns the buffer.
            // Any other character, such as U, fails the ID.
            if (count >= characters.Length || !Alphabet.Contains(value))
            {
                return false;
            }

            characters[count++] = value;
        }

        // Input with too few symbols is rejected here, as are inputs made only of spaces and
        // hyphens.
        if (count != SymbolCount)
        {
            return false;
        }

        normalized = new string(characters);
        return true;
    }
}
