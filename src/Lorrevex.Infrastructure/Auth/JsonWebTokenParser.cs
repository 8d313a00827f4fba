/*
 * Extracts a JWT's expiry time from its second dot-separated segment: the segment is
 * Base64url-decoded, parsed as JSON and its "exp" claim is read as Unix seconds, whether it is
 * stored as a number or as a string. Any malformed input returns null instead of throwing.
 */
using System.Text;
using System.Text.Json;

namespace Lorrevex.Infrastructure.Auth;

internal static class JsonWebTokenParser
{
    public static DateTimeOffset? TryGetExpirationUtc(string jwt)
    {
        if (string.IsNullOrWhiteSpace(jwt))
        {
            return null;
        }

        var parts = jwt.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }

        try
        {
            // PadBase64 converts the URL-safe alphabet to standard Base64 and restores the '='
            // padding, because Convert.FromBase64String accepts neither form.
            var payloadBytes = Convert.FromBase64String(PadBase64(parts[1]));
            using var document = JsonDocument.Parse(payloadBytes);
            var root = document.RootElement;
            if (!root.TryGetProperty("exp", out var expElement))
            {
                return null;
            }

            var seconds = expElement.ValueKind switch
            {
                JsonValueKind.String => long.TryParse(expElement.GetString(), out var stringSeconds) ? stringSeconds : 0,
                JsonValueKind.Number => expElement.TryGetInt64(out var numericSeconds) ? numericSeconds : 0,
                _ => 0,
            };

            // Zero also marks an unparseable claim, so an exp of zero or below returns null. For
            // example, "exp":"60" gives the instant 60 seconds after the Unix epoch.
            return seconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;
        }
        catch
        {
            // Invalid Base64, invalid JSON and a timestamp too large for FromUnixTimeSeconds all
            // end up here.
            return null;
        }
    }

    private static string PadBase64(string base64Url)
    {
        var normalized = base64Url.Replace('-', '+').Replace('_', '/');
        // For example, a 10-character segment has remainder 2, so two '=' are appended to make 12
        // characters.
        var remainder = normalized.Length % 4;
        return remainder == 0 ? normalized : normalized.PadRight(normalized.Length + (4 - remainder), '=');
    }
}
