using System;

namespace AgentOrchestrator.Contracts.Identity;

/// <summary>
/// Canonical shape of an organization API key: the key is printed with
/// <see cref="Format"/> and checked with <see cref="TryParse"/>.
/// </summary>
public static class OrganizationApiKeyFormat
{
    /// <summary>Printed prefix of every organization API key.</summary>
    public const string Prefix = "ao_";

    /// <summary>Total printed length: the prefix, the 32-digit key id, the separator,
    /// and the base64url-encoded 32-byte secret.</summary>
    public const int Length = 79;

    // Each key is printed as `ao_` + <the key id in 32-digit Guid "N" form> + `_` + <the raw
    // secret base64url-encoded>; base64url(32 bytes) is 43 chars, so the printed length is 79.
    // The separator sits at a fixed offset.
    private const int IdOffset = 3;
    /// <summary>
    /// Offsets follow from the prefix: 3 + 32 = 35 for the separator, 36 + 43 = 79.
    /// </summary>
    private const int IdLength = 32;
    private const int SeparatorIndex = 35;
    private const int SecretOffset = 36;

    /// <summary>Printed form of a key: prefix, 32-digit id, and secret.</summary>
    public static string Format(Guid id, string secret) => Prefix + id.ToString("N") + "_" + secret;

    /// <summary>True only when this is the exact printed shape — length, prefix, the fixed
    /// separator, a 32-digit hex id, and a base64url secret.</summary>
    public static bool IsWellFormed(string? rawKey) => TryParse(rawKey, out _, out _);

    /// <summary>Parses a printed key into its id and secret.</summary>
    public static bool TryParse(string? rawKey, out Guid id, out string secret)
    {
        // Outputs are reset first so every false return leaves them empty.
        id = Guid.Empty;
        secret = string.Empty;
        // The length check runs before indexing, so the fixed offsets below stay in range.
        if (string.IsNullOrEmpty(rawKey)
            || rawKey.Length != Length
            || !rawKey.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        // The id is parsed from a span, so no substring is allocated on a rejected key.
        var idPart = rawKey.AsSpan(IdOffset, IdLength);
        // Format "N" requires exactly 32 hex digits with no hyphens or braces.
        if (rawKey[SeparatorIndex] != '_' || !Guid.TryParseExact(idPart, "N", out id))
        {
            return false;
        }

        var secretPart = rawKey.AsSpan(SecretOffset);
        // Only base64url characters are accepted; any padding '=' or '+' or '/' rejects the key.
        foreach (var character in secretPart)
        {
            if (!char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_')
            {
                return false;
            }
        }

        // The secret is copied out only after every check has passed.
        secret = rawKey[SecretOffset..];
        return true;
    }
}
